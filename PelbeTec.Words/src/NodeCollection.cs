using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace PelbeTec.Words;

/// <summary>
/// A snapshot of nodes taken when the collection is made. When it was made with a parent (a
/// shallow GetChildNodes), Add and Insert change that parent as well as the list; Clear takes the
/// listed nodes out of the document either way.
/// </summary>
public sealed class NodeCollection : IEnumerable<Node>
{
    private readonly List<OpenXmlElement> _items;
    private readonly Document _doc;
    private readonly OpenXmlElement? _parent;

    internal NodeCollection(List<OpenXmlElement> items, Document doc, OpenXmlElement? parent)
    {
        _items = items;
        _doc = doc;
        _parent = parent;
    }

    public int Count => _items.Count;

    /// <summary>Each read wraps the element afresh in the subclass that matches it.</summary>
    public Node this[int index] => Factory.Wrap(_items[index], _doc);

    /// <summary>
    /// Appends to the parent, ahead of a body's closing section properties; a node that already
    /// has a parent is moved.
    /// </summary>
    public void Add(Node node)
    {
        var x = CompositeNode.Detach(node.Xml);
        if (_parent != null) CompositeNode.AppendBlock(_parent, x);
        _items.Add(x);
    }

    /// <summary>Inserts before the node now at index; an index at or past the end appends.</summary>
    public void Insert(int index, Node node)
    {
        if (index < 0 || index >= _items.Count) { Add(node); return; }
        var x = CompositeNode.Detach(node.Xml);
        if (_parent != null) _items[index].InsertBeforeSelf(x);
        _items.Insert(index, x);
    }

    /// <summary>Removes every listed node from the document and empties the list.</summary>
    public void Clear()
    {
        foreach (var e in _items)
            if (e.Parent != null) e.Remove();
        _items.Clear();
    }

    public IEnumerator<Node> GetEnumerator()
    {
        foreach (var e in _items.ToArray()) yield return Factory.Wrap(e, _doc);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
