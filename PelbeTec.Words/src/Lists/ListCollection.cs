using System.Collections.Generic;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace PelbeTec.Words.Lists;

/// <summary>List collection surface: AddCopy and the Count/indexer probes.</summary>
public sealed class ListCollection
{
    private readonly Document _doc;
    /// <summary>
    /// New ids start at 1000 and increase for each AddCopy that has no source.
    /// </summary>
    private int _next = 1000;
    internal ListCollection(Document doc) { _doc = doc; }

    /// <summary>Copies the source's numId, or hands out a new one when there is no source.</summary>
    public PelbeTec.Words.List AddCopy(PelbeTec.Words.List source) => new() { ListId = source != null ? source.ListId : _next++ };

    /// <summary>By numId; returns a list carrying the id.</summary>
    public PelbeTec.Words.List this[int id] => new() { ListId = id };
    /// <summary>
    /// Always 0, whatever the indexer returns.
    /// </summary>
    public int Count => 0;
}

/// <summary>List handle identified by numId.</summary>
public sealed class List
{
    public int ListId { get; set; }

    /// <summary>
    /// The conversion copies only ListId and keeps null as null.
    /// </summary>
    public static implicit operator List(PelbeTec.Words.List other) => other == null ? null : new List { ListId = other.ListId };
    public static implicit operator PelbeTec.Words.List(List other) => other == null ? null : new PelbeTec.Words.List { ListId = other.ListId };
}
