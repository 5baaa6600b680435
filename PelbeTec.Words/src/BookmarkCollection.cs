/*
 * Lists the named bookmarks under one element, pairing each start marker with the end marker of
 * the same id; the name indexer and Count each rerun that walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words;

public sealed class BookmarkCollection : IEnumerable<Bookmark>
{
    private readonly DocumentFormat.OpenXml.OpenXmlElement? _scope;

    internal BookmarkCollection(DocumentFormat.OpenXml.OpenXmlElement? scope)
    {
        _scope = scope;
    }

    public IEnumerator<Bookmark> GetEnumerator()
    {
        if (_scope == null) yield break;
        // When an id repeats, the first end in document order is kept; a start with no matching
        // end gets a null end.
        var ends = _scope.Descendants<BookmarkEnd>()
                         .Where(e => e.Id?.Value != null)
                         .GroupBy(e => e.Id!.Value!)
                         .ToDictionary(g => g.Key, g => g.First());

        // The starts are listed before yielding, so tree edits made through a yielded bookmark
        // don't change which starts are visited.
        foreach (var start in _scope.Descendants<BookmarkStart>().ToList())
        {
            if (string.IsNullOrEmpty(start.Name?.Value) || start.Name.Value == "_GoBack")
                continue;
            BookmarkEnd? end = null;
            if (start.Id?.Value != null) ends.TryGetValue(start.Id.Value, out end);
            yield return new Bookmark(start, end);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public Bookmark? this[string name]
        => this.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.Ordinal));

    public int Count => Enumerable.Count(this);
}
