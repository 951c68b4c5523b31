namespace SupremeAscendance.Net;

/// <summary>A player's persistent pseudonymous identity: minted once on the device, offered on every join so the server can give back the same seat.</summary>
public sealed record PlayerToken(string Value);
