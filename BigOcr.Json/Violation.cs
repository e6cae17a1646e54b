/*
 * Holds one rule breach as a rule code, a location and detail text, printed as "[Rule] Where:
 * Detail".
 */
namespace BigOcr.Json;

public sealed record Violation(string Rule, string Where, string Detail)
{
    public override string ToString() => $"[{Rule}] {Where}: {Detail}";
}
