/*
 * Declares an empty sealed class with no members, state or behavior.
 */
namespace PelbeTec.Words;

public sealed class SectionExtensionsHolder;
