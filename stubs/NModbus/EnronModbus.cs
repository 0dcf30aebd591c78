/*
 * Stand-in for the NModbus.Extensions.Enron namespace (NModbus is not served by the registry).
 * MelriDor imports the namespace but calls none of its members, so it holds an empty class.
 */
namespace NModbus.Extensions.Enron;

public static class EnronModbus
{
}
