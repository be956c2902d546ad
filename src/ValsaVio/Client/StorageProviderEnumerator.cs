/*
 * Walks an IStorageProvider tree breadth-first: a list used as a queue starts with the head, each
 * MoveNext takes the front provider as Current and appends its children, and Reset rebuilds that
 * list.
 */
using System;
using System.Collections;

using ValsaVio.Diagnostics;

namespace ValsaVio.Client
{
    /**
     * <summary>
     * Provices a IEnumerator against an IStorageProvider interface.
     * </summary>
	 */
    public class StorageProviderEnumerator : IEnumerator
    {
        private IStorageProvider _Head = null;

        private IStorageProvider _Current = null;

        private ArrayList _Stack = null;

        public StorageProviderEnumerator(IStorageProvider head)
        {
            _Head = head;
            Reset();
        }
        
        public object Current
        {
            get
            {
                return _Current;
            }
        }

        public bool MoveNext()
        {
            if (_Stack.Count <= 0) {
                _Current = null;
                return false;
            }

            // Taking from the front while children go to the back visits nodes level by level; a
            // null head is still returned once, with Current null.
            _Current = _Stack[0] as IStorageProvider;
            _Stack.RemoveAt(0);
            if (_Current != null) {
                foreach (string key in _Current.GetSubItemKeys()) {
                    IStorageProvider child = _Current.FindKey(key);
                    // Each listed key must resolve to a child provider, or the constraint fails.
                    CONSTRAINT.REQUIRE(child != null, "SubItemKeys and SubItems disagree.");
                    _Stack.Add(child);
                }
            }

            return true;
        }

        public void Reset()
        {
            _Current = null;
            _Stack = new ArrayList();
            _Stack.Add(_Head);
        }
    }
}
