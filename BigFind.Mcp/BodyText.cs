/*
 * Removes BigFind's two stored marker characters from a body before it is served, replacing each
 * with a space.
 */
namespace BigFind.Mcp;

// The marker characters BigFind keeps in a document's stored body, and the cleaning applied before
// a body is served: each marker is replaced by a space.
internal static class BodyText
{
    // Where a picture, frame or object stood in the original.
    public const char ObjectPlaceholder = '\uFFFC';

    // BigFind's end-of-paragraph marker.
    public const char Noncharacter = '\uFFFE';

    // What a stored marker is served as: a space rather than nothing, so the words either side of it
    // do not run together.
    public const char ServedAs = ' ';

    // The markers a served body is cleaned of.
    private static readonly char[] Both = [ObjectPlaceholder, Noncharacter];

    // The body with every marker served as ' ', or the same string when it has none.
    public static string Sanitize(string reply)
    {
        // A body with no marker, and null or empty input, is returned as the same instance without
        // copying.
        if (string.IsNullOrEmpty(reply) || reply.IndexOfAny(Both) < 0)
            return reply;
        var chars = reply.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] is ObjectPlaceholder or Noncharacter)
                chars[i] = ServedAs;
        return new string(chars);
    }
}
