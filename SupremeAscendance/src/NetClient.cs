using System;
using System.Collections.Generic;
using Godot;
using SupremeAscendance.Net;

/// <summary>Client side of the wire protocol: one WebSocket, framing handled,
/// decoded server messages queued for the game to drain on its own schedule.</summary>
public sealed class NetClient
{
    private readonly WebSocketPeer _ws = new();
    private readonly Queue<ServerMessage> _inbox = new();

    /// <summary>Version the server declared. 0 until its first frame arrives, which also
    /// proves the peer speaks the protocol at all.</summary>
    public int ServerVersion { get; private set; }

    public WebSocketPeer.State State => _ws.GetReadyState();

    public Error Connect(string url)
    {
        return _ws.ConnectToUrl(url);
    }

    public void Send(ClientMessage message)
    {
        _ws.SendText(ProtocolCodec.EncodeClient(message));
    }

    public void Close()
    {
        _ws.Close();
    }

    /// <summary>Must run every process frame; reads whatever arrived since the last one.</summary>
    public void Poll()
    {
        _ws.Poll();
        // The state is rechecked on every pass because a frame may close the socket, and packets
        // are read only while it is open.
        while (_ws.GetReadyState() == WebSocketPeer.State.Open &&
               _ws.GetAvailablePacketCount() > 0)
        {
            string text = _ws.GetPacket().GetStringFromUtf8();
            // Only the first frame sets the version, so a later frame can never change it once it
            // is non-zero.
            if (ServerVersion == 0) ServerVersion = ProtocolCodec.PeekVersion(text);
            try
            {
                // A frame that fails to decode is dropped with a warning, and the frames after it
                // are still read.
                _inbox.Enqueue(ProtocolCodec.DecodeServer(text));
            }
            catch (Exception e)
            {
                GD.PushWarning($"bad server message: {e.Message}");
            }
        }
    }

    public bool TryDequeue(out ServerMessage message)
    {
        // An empty inbox returns false with a null message, so the caller stops draining.
        if (_inbox.Count > 0)
        {
            message = _inbox.Dequeue();
            return true;
        }
        message = null;
        return false;
    }
}
