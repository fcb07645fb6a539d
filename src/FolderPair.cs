/*
 * Pairs a source path with a destination path as an immutable record.
 */
namespace PublisherToPDF;

internal sealed record FolderPair(string Source, string Destination);
