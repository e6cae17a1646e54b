/*
 * Holds one get_document_text call's path, offset and limit, and gives the start and page size
 * that TextCache uses.
 */
namespace BigFind.Mcp;

// The arguments of a get_document_text call, together with their resolved values. The offset
// starts at 0 and the limit is 1-200,000 chars, with a default of 50,000.
readonly record struct TextRequest(string Path, long Offset, int Limit) {
    // A negative start is read as 0. An unsupported limit is not an error either: it gets a
    // default-sized window.
    public long At => Offset < 0 ? 0 : Offset;
    /// <summary>
    /// Example: limit 0 or 250,000 becomes 50,000.
    /// </summary>
    public int Want => Limit is <= 0 or > TextCache.WindowChars ? TextCache.DefaultChars : Limit;
}
