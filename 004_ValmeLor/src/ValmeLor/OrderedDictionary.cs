using System;
using System.Collections;
using System.Collections.Generic;

namespace ValmeLor
{
    //
    // the OrderedDictionary is an ordered Dictionary with the following exceptions
    // - the order is from the old and the new, the oldest added have priority removal. 
    // - a value of null read indicates that key was not found (nothing by exception)
    //
    public class OrderedDictionary : IEnumerable
    {
        //
        public Dictionary<object, Node> values;
        /// <summary>
        /// The list links are weak references; only the Node held in values keeps a node alive, so
        /// a node dropped from values can vanish from the chain and leave head, tail or a neighbour
        /// link pointing at nothing.
        /// </summary>
        protected WeakReference<Node> head;
        protected WeakReference<Node> tail;

        /// <summary>
        /// Once the entry count passes this, set() calls reclaim() first. reclaim() then moves the
        /// threshold to the count at that time plus 5000, so with 12000 entries the next reclaim
        /// waits until 17000.
        /// </summary>
        protected int reclaimSize = 5000;

        // Statistics
        //   - if removedCount substantially less that the addedCount you may consider
        //     reducing the maximum size
        protected int nbrAdded = 0;
        protected int nbrRemoved = 0;

        protected object _lock = new object();

        // maximum number of entries, the oldest are removed beyond it
        protected int maxSize = System.Int32.MaxValue;

        // Ordered dictionary constructor
        public OrderedDictionary(int maxSize = System.Int32.MaxValue)
        {
            values = new Dictionary<object, Node>(); // ensure that dictionary is empty
            head = null;
            tail = null;
            this.maxSize = maxSize;
        }

        public int count()
        {
            lock (_lock)
            {
                return values.Count;
            }
        }

        //
        // determine if the object exists in the dictionary
        //
        public bool exists(object key)
        {
            if (key != null)
            {
                lock (_lock)
                {
                    return values.ContainsKey(key);
                }
            }
            return false;
        }

        //
        // returns the object associated with the key
        //
        public object get(object key)
        {
            lock (_lock)
            {
                if (values.ContainsKey(key))
                {
                    Node N = values[key];
                    if (N != null)
                    {
                        return N.value;
                    }
                }
            }
            return null;
        }

        //
        // this method will clear an entry if the value passed is null
        // note that replacing a value will move the key to the end of the ordered dictionary
        //
        public void set(object key, object value)
        {
            // This count check and the reclaim call are done before the lock is taken. reclaim()
            // takes the same lock itself.
            if (values.Count > reclaimSize)
            {
                reclaim();
            }
            lock (this._lock)
            {
                // A null value works as a delete. The node is unlinked from the chain and its key
                // is dropped, and a key that is not present is left alone.
                if (value == null)
                {
                    Node n = null;
                    if (values.ContainsKey(key))
                    {
                        n = values[key];
                        detachFromNodeList(n);
                        values.Remove(key);
                        nbrRemoved++;
                    }
                }
                else
                {
                    // An existing key is unlinked and appended again, so an update moves it to the
                    // newest end. Its Node object is reused.
                    Node n = null; ;
                    if (values.ContainsKey(key))
                    {
                        // existing key
                        n = values[key];
                        detachFromNodeList(n);
                        n.value = value;
                        n.key = key;
                    }
                    else
                    {
                        // new key
                        // check if we need to remove the oldest items until at most we are at our configured maximum
                        if (values.Count >= maxSize && !values.ContainsKey(key))
                        {
                            TrimToMaxSize();
                        }
                        n = new Node(key, value);
                    }
                    appendToNodeList(n);
                    values[key] = n; // fine if value is the same key, it will still be inserted at the last node (to the end of the list)
                    // nbrAdded also counts updates of existing keys, not only new keys.
                    nbrAdded++;
                }
            }
        }

        //
        // delete all entries in the ordereddictionary 
        //
        public void removeAll()
        {
            lock (this._lock)
            {
                // Counted as removed before the clear, so nbrRemoved covers everything that was
                // held.
                nbrRemoved = nbrRemoved + values.Count;
                values.Clear();
                head = null;
                tail = null;
            }
        }

        //
        // * WARNING - this cannot be called while it is being enumerated or 
        // the "reclaimed" ordered dictionary will still reference everything.
        // time for some garbage collection, let's do it by reclaiming memory by
        // making a new dictionary where .net can't copy any traces of the data objects that we 
        // removed ...
        //
        public void reclaim()
        {
            lock (_lock)
            {
                // A fresh dictionary holds only the live entries, so storage grown by earlier
                // removals is released. An enumerator made before this still holds the old
                // dictionary.
                Dictionary<object, Node> reclaimed_values = new Dictionary<object, Node>();
                foreach (KeyValuePair<object, Node> pair in values)
                {
                    reclaimed_values.Add(pair.Key, pair.Value);
                }
                values = reclaimed_values;
                // bump up next call until the reclaim - makes it time-distributed 
                // (due to the overhead involved)
                reclaimSize = reclaimed_values.Count + 5000;
            }
        }

        //
        // retrieve a List of all the values
        //
        public void clone(out ArrayList clonedSet)
        {
            clonedSet = new ArrayList();
            lock (_lock)
            {
                foreach (KeyValuePair<object, Node> pair in values)
                {
                    clonedSet.Add(pair.Value.value);
                }
            }
        }

        //
        // append the new node at the end of the tail, and fix the head if this is now the first node in the ordered list
        // IMPORTANT: ALWAYS CALLED UNDER LOCK
        //
        private void appendToNodeList(Node new_node)
        {
            // The new node is linked through a weak reference. The strong reference is the one
            // that set() stores in values.
            WeakReference<Node> weak_new_node = new WeakReference<Node>(new_node);

            try
            {
                // If the old tail has already been collected, the new node is not joined to the
                // chain and just becomes the new tail.
                if (tail != null)
                {
                    Node strong_tail = null;
                    tail.TryGetTarget(out strong_tail);
                    if (strong_tail != null)
                    {
                        new_node.previous = tail;
                        strong_tail.next = weak_new_node;
                    }
                }
            }
            catch (System.NullReferenceException)
            {
                // the strong_Tail was already removed because no other reference to it exists
            }
            tail = weak_new_node;

            // head is set only when the list was empty. An existing head is never replaced here.
            if (head == null)
            {
                head = weak_new_node;
            }
        }

        //
        // fix the relinking (for tail, head, and previous/next) 
        // note the special cases when deleting the first or last entry in the list
        // and we null all the variables of the deleted node to improve reclamation behaviour
        // IMPORTANT: ALWAYS CALLED UNDER LOCK
        //
        private void detachFromNodeList(Node deleting_node)
        {
            Node strong_next = null;

            try
            {
                if (deleting_node.next != null)
                {
                    deleting_node.next.TryGetTarget(out strong_next);
                }
            }
            catch (System.NullReferenceException)
            {
                // the strong_next was already removed because no other reference to it exists
            }
            // With no next node still alive, the node being removed was the tail, so its previous
            // node takes that place.
            if (strong_next != null)
            {
                strong_next.previous = deleting_node.previous;
            }
            else
            {
                tail = deleting_node.previous; //if there is no next node, consider the previous one as the new tail
            }

            Node strong_previous = null;
            try
            {
                if (deleting_node.previous != null)
                {
                    deleting_node.previous.TryGetTarget(out strong_previous);
                }
            }
            catch (System.NullReferenceException)
            {
                // the strong_Previous was already removed because no other reference to it exists
            }
            // With no previous node still alive, the node being removed was the head, so its next
            // node takes that place.
            if (strong_previous != null)
            {
                strong_previous.next = deleting_node.next;
            }
            else
            {
                head = deleting_node.next; //if there is no previous node, consider the next node as the new head
            }

            // The detached node is cleared so it keeps neither its data nor its neighbours alive.
            // TrimToMaxSize reads the key before it calls this.
            deleting_node.key = null;
            deleting_node.value = null;
            deleting_node.next = null;
            deleting_node.previous = null;
        }

        /* impl. specific */

        // customize the ordering to tail_to_head
        public IEnumerator GetEnumerator()
        {
            // The base class enumerates from the tail, newest first, and walks the previous links.
            // The enumerator runs without the lock.
            return new OderedDictionaryEnumerator(this.values, this.tail, false);
        }

        // increase or decrease the max size limiter
        public void SetMaxSize(int newMaxSize)
        {
            lock (_lock)
            {
                maxSize = newMaxSize;
                // Lowering the limit drops the oldest entries at once. Raising it removes nothing.
                TrimToMaxSize();
            }
        }

        protected void TrimToMaxSize()
        {
            lock (_lock)
            {
                if (values.Count <= this.maxSize)
                {
                    return;
                }
                // The loop stops if head is null or already collected, so the count can stay above
                // maxSize.
                while (values.Count > this.maxSize && this.head != null)
                {
                    Node strongHead = null;
                    if (this.head.TryGetTarget(out strongHead) && strongHead != null)
                    {
                        object key = strongHead.key;
                        this.detachFromNodeList(strongHead);
                        this.values.Remove(key);
                        this.nbrRemoved++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        /* supports classes */

        public class Node
        {
            public Object key; // could be used to log key that was trimmed
            public Object value;
            public WeakReference<Node> next;
            public WeakReference<Node> previous;

            // Node Constructor
            public Node(object k, object v)
            {
                key = k;
                value = v;
                next = null;
                previous = null;
            }
        }

    }

    /* helper class */

    public class OrderedPathDictionary : OrderedDictionary
    {
        // customize the ordering to head_to_tail
        public new IEnumerator GetEnumerator()
        {
            // This is declared with new, not as an override. The head-to-tail order applies only
            // when the call goes through the OrderedPathDictionary type; through a base
            // OrderedDictionary reference or IEnumerable, enumeration runs from the tail.
            return new OderedDictionaryEnumerator(this.values, this.head, true);
        }
    }

    public class ReverseOrderedPathDictionary : OrderedDictionary
    {
        // customize the ordering to reverse the natural order 
        public new IEnumerator GetEnumerator()
        {
            return new OderedDictionaryEnumerator(this.values, this.tail, false);
        }
    }

    //
    // helper class 
    //
    public class OderedDictionaryEnumerator : IEnumerator
    {
        private Dictionary<object, OrderedDictionary.Node> iterating_collection;
        /// <summary>
        /// This starts as null, so the first MoveNext loads starting_node. A null current_node
        /// after that means the end was reached.
        /// </summary>
        private WeakReference<OrderedDictionary.Node> current_node; // managed internally, will advance to head when subsequent to tail
        private WeakReference<OrderedDictionary.Node> starting_node;
        private bool head_to_tail = false;

        public OderedDictionaryEnumerator(Dictionary<object, ValmeLor.OrderedDictionary.Node> collection, WeakReference<OrderedDictionary.Node> starting_node, bool head_to_tail)
        {
            this.iterating_collection = collection;
            this.starting_node = starting_node;
            this.head_to_tail = head_to_tail;
            this.current_node = null;
        }

        // return true if more elements exist
        public bool MoveNext()
        {
            if (this.current_node == null)
            {
                this.current_node = starting_node;
            }
            else
            {
                OrderedDictionary.Node strong_node;
                try
                {
                    // If the current node has been collected, strong_node stays null. The
                    // NullReferenceException on the next line is thrown outside this try.
                    this.current_node.TryGetTarget(out strong_node);
                }
                catch (System.NullReferenceException)
                {
                    // the strong_next was already removed because no other reference to it exists
                    throw new InvalidOperationException();
                }
                if (this.head_to_tail)
                {
                    this.current_node = strong_node.next;
                }
                else
                {
                    this.current_node = strong_node.previous;
                }
            }
            // An empty list, where starting_node is null, gives false on the first call.
            return (this.current_node != null);
        }

        public void Reset()
        {
            this.current_node = null;
        }

        public object Current
        {
            get
            {
                try
                {
                    OrderedDictionary.Node value_node;
                    this.current_node.TryGetTarget(out value_node);
                    if (value_node != null)
                    {
                        return value_node.value;
                    }
                    // A node that has been collected or detached reads as an invalid position, not
                    // as a null value.
                    throw new InvalidOperationException();
                }
                catch (System.NullReferenceException)
                {
                    // the strong_next was already removed because no other reference to it exists
                    throw new InvalidOperationException();
                }
            }
        }
    }
}
