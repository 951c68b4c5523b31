/*
 * Empty abstract record that serves as the shared base type for rule commands.
 */
namespace SupremeAscendance.Core.Rules;

public abstract record Command;
