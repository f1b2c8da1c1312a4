/*
 * An insertion-ordered map. values holds each key's Node, and the nodes form a doubly linked list,
 * linked through weak references, in order of last set. set appends a new key at the tail, moves
 * an existing key to the tail, and removes a key when given null; each change runs under one lock.
 * Enumeration walks tail to head in the base class and in ReverseOrderedPathDictionary, and head
 * to tail in OrderedPathDictionary, yielding values only.
 */
using System;
using System.Collections;
using System.Collections.Generic;



namespace welderix
{
namespace Util
{


public class OrderedDictionary : IEnumerable
{
    /// <summary>
    /// Within this class, these entries are the only strong references to nodes; head, tail and the
    /// links between nodes are weak references.
    /// </summary>
    public Dictionary<object, Node> values;
    protected WeakReference<Node> head;
    protected WeakReference<Node> tail;
    protected object _lock = new object();


    public class Node
    {
        public object key;
        public object value;
        public WeakReference<Node> next;
        public WeakReference<Node> previous;

        public Node( object k, object v )
        {
            key = k;
            value = v;
            next = null;
            previous = null;
        }
    }


    public OrderedDictionary()
    {
        this.values = new Dictionary<object, Node>();
        this.head = null;
        this.tail = null;
    }


    public int count()
    {
        return this.values.Count;
    }


    /// <summary>
    /// Returns false for a null key; get and set pass a null key on to Dictionary, which throws
    /// ArgumentNullException.
    /// </summary>
    public bool exists( object key )
    {
        if( key != null )
        {
            lock(_lock)
            {
                return this.values.ContainsKey( key );
            }
        }

        return false;
    }


    public object get( object key )
    {
        lock(_lock)
        {
            if( this.values.ContainsKey( key ) )
            {
                Node node = this.values[ key ];
                if( node != null )
                {
                    return node.value;
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Example: set a, set b, then set a again leaves the order b, a, because an existing node is
    /// detached and re-appended. A following set(a, null) removes a, leaving only b.
    /// </summary>
    public void set( object key, object value )
    {
        lock(_lock)
        {
            if( value == null )
            {
                Node node = null;
                if( this.values.ContainsKey( key ) )
                {
                    node = this.values[ key ];
                    this.detachFromNodeList( node );
                    this.values.Remove( key );
                }
            }
            else
            {
                Node node = null;
                if( this.values.ContainsKey( key ) )
                {
                    node = this.values[ key ];
                    this.detachFromNodeList( node );
                    node.value = value;
                }
                else
                {
                    node = new Node( key, value );
                }
                this.appendToNodeList( node );
                this.values[ key ] = node;
            }
        }
    }


    /// <summary>
    /// Clearing the dictionary drops the nodes, and head and tail are nulled so the next set starts
    /// a fresh list.
    /// </summary>
    public void removeAll()
    {
        lock(_lock)
        {
            this.values.Clear();
            this.head = null;
            this.tail = null;
        }
    }


    /// <summary>
    /// Links the node after the current tail and makes it the tail. If the tail's target cannot be
    /// obtained, the node gets no previous link. head is set only when the list was empty.
    /// </summary>
    void appendToNodeList( Node new_node )
    {
        WeakReference<Node> new_node_ref = new WeakReference<Node>( new_node );

        try
        {
            if( this.tail != null )
            {
                Node tail_node = null;
                this.tail.TryGetTarget( out tail_node );
                if( tail_node != null )
                {
                    new_node.previous = this.tail;
                    tail_node.next = new_node_ref;
                }
            }
        }
        catch( NullReferenceException ) {}

        this.tail = new_node_ref;
        if( this.head == null )
        {
            this.head = new_node_ref;
        }
    }



    /// <summary>
    /// Splices the node out by joining its neighbours: with no next node, its previous becomes the
    /// tail, and with no previous node, its next becomes the head. Its own links are then cleared
    /// so that a re-append starts clean.
    /// </summary>
    void detachFromNodeList( Node deleting_node )
    {
        Node next_node = null;
        try
        {
            if( deleting_node.next != null )
            {
                deleting_node.next.TryGetTarget( out next_node );
            }
        }
        catch( NullReferenceException ) {}

        if( next_node != null )
        {
            next_node.previous = deleting_node.previous;
        }
        else
        {
            this.tail = deleting_node.previous;
        }

        Node previous_node = null;
        try
        {
            if( deleting_node.previous != null )
            {
                deleting_node.previous.TryGetTarget( out previous_node );
            }
        }
        catch( NullReferenceException ) {}

        if( previous_node != null )
        {
            previous_node.next = deleting_node.next;
        }
        else
        {
            this.head = deleting_node.next;
        }

        deleting_node.next = null;
        deleting_node.previous = null;
    }


    /// <summary>
    /// Starts at tail and follows previous links, so the value of the most recently set key comes
    /// first.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
        return new OderedDictionaryEnumerator( this.values, tail, false );
    }
}



public class OrderedPathDictionary : OrderedDictionary
{
    /// <summary>
    /// Declared with new, not override, so this head-to-tail order applies only when the variable's
    /// static type is OrderedPathDictionary; through an OrderedDictionary reference, foreach gets
    /// the base tail-to-head order.
    /// </summary>
    public new IEnumerator GetEnumerator()
    {
        return new OderedDictionaryEnumerator( this.values, head, true );
    }
}


public class ReverseOrderedPathDictionary : OrderedDictionary
{
    public new IEnumerator GetEnumerator()
    {
        return new OderedDictionaryEnumerator( this.values, tail, false );
    }
}



/// <summary>
/// Follows the live links at each step, so sets made during enumeration change which node is
/// visited next.
/// </summary>
public class OderedDictionaryEnumerator : IEnumerator
{
    private Dictionary<object, OrderedDictionary.Node> iterating_collection;
    private WeakReference<OrderedDictionary.Node> current_node;
    private WeakReference<OrderedDictionary.Node> starting_node;
    private bool head_to_tail = false;

    public OderedDictionaryEnumerator( Dictionary<object, OrderedDictionary.Node> collection, WeakReference<OrderedDictionary.Node> starting_node, bool head_to_tail )
    {
        this.iterating_collection = collection;
        this.starting_node = starting_node;
        this.head_to_tail = head_to_tail;
        this.current_node = null;
    }


    /// <summary>
    /// The first call only moves to the starting node, and later calls step along next or previous.
    /// Returns false once a link is null; on an empty map the starting reference is null, so the
    /// first call already returns false.
    /// </summary>
    public bool MoveNext()
    {
        if( this.current_node == null )
        {
            this.current_node = this.starting_node;
        }
        else
        {
            OrderedDictionary.Node current_tail_node;
            try
            {
                current_node.TryGetTarget( out current_tail_node );
            }
            catch( NullReferenceException ) { throw new InvalidOperationException(); }

            if( this.head_to_tail )
            {
                this.current_node = current_tail_node.next;
            }
            else
            {
                this.current_node = current_tail_node.previous;
            }
        }

        return this.current_node != null;
    }


    public void Reset()
    {
        this.current_node = null;
    }


    /// <summary>
    /// Throws InvalidOperationException before the first MoveNext, after the end, or when the
    /// node's target is gone; otherwise it yields the node's value, not its key.
    /// </summary>
    public object Current
    {
        get
        {
            try
            {
                OrderedDictionary.Node current_tail_node;
                current_node.TryGetTarget( out current_tail_node );
                if( current_tail_node != null )
                {
                    return current_tail_node.value;
                }
                throw new InvalidOperationException();
            }
            catch( NullReferenceException ) { throw new InvalidOperationException(); }
        }
    }
}


} // Util


} // welderix
