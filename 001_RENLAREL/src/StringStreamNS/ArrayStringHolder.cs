/*
 * Maps each distinct string to a small in-memory integer id, starting at 3 because 0, 1 and 2
 * stand for null, the empty string and an unknown string. While editing, two dictionaries give
 * lookups in both directions. EditingFinished replaces them with one array indexed by id, and
 * ReopenEditing rebuilds the dictionaries from that array. PushString and GetOffset work only
 * while editing, while GetString works in either state.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.StringStreamNS
{
    /// <summary>
    /// An index to a string that resides in memory. Great if you're frequently editing the database. Slowish loading the database but way faster at retrieving strings afterwards.
    /// </summary>
    public class ArrayStringHolder:IStringHolder
    {
        readonly bool _useUint = true;
        bool _addingFinished = false;
        Dictionary<string, ulong> _buildCache = new Dictionary<string, ulong>();
        Dictionary<ulong, string> _revBuildCache = new Dictionary<ulong, string>();
        /// <summary>
        /// Next id to hand out; it starts past the three reserved ids, so the first pushed string
        /// gets 3.
        /// </summary>
        ulong _elementAt = 3;
        readonly ulong _blankString=1;
        readonly ulong _doesNotExist=2;
        readonly long _lastpos = 0;
        string[] _realData;
        readonly ulong _nullString=0;
        public ulong NullString
        {
            get { return _nullString; }
        }
        public ulong BlankString
        {
            get { return _blankString; }
        }
        public ulong DoesNotExist
        {
            get {return _doesNotExist;}
        }

        public bool IsEditingFinished
        {
            get {return _addingFinished;}
        }
        /// <summary>
        /// A string already pushed returns its existing id, so duplicates share one id; pushing
        /// "a", "b", "a" yields 3, 4, 3.
        /// </summary>
        public ulong PushString(string str)
        {
            if (_addingFinished)
                throw new InvalidOperationException("Cannot write after adding is finished!");
            if(str==null)
                return NullString;
            if(str=="")
                return BlankString;
            if (_buildCache.ContainsKey(str))
            {
                return _buildCache[str];
            }
            if(_useUint && _lastpos>4294967292)
                throw new Exception("Overflow occurred! Try setting useuint=false");
            _buildCache.Add(str, _elementAt);
            _revBuildCache.Add(_elementAt, str);
            _elementAt++;
            return _elementAt-1;
        }
        /// <summary>
        /// Looks up without adding, so a string that was never pushed gives DoesNotExist rather
        /// than a new id.
        /// </summary>
        public ulong GetOffset(string str)
        {
            if(_addingFinished)
                throw new InvalidOperationException("Cannot use this after adding is finished!");
            if(str==null)
                return NullString;
            if(str=="")
                return BlankString;
            if(_buildCache.ContainsKey(str))
            {
                return _buildCache[str];
            }
            return DoesNotExist;
        }

        public void EditingFinished()
        {
            _addingFinished = true;
            // The array length equals the next id, so every id handed out is a valid index; with
            // ids 3 and 4 the length is 5 and slots 0 to 2 stay unset.
            _realData = new string[_elementAt];
            foreach(var kp in _buildCache)
            {
                _realData[kp.Value]=kp.Key;
            }
            // After the copy, the array is the only store until ReopenEditing.
            _buildCache = null;
            _revBuildCache = null;
        }

        public void ReopenEditing()
        {
            lock(this)
            {
                _buildCache = new Dictionary<string, ulong>();
                _revBuildCache = new Dictionary<ulong, string>();
                // Starts at 3 to skip the reserved slots, which hold no strings.
                for(int c=3;c<_realData.Length;c++)
                {
                    _buildCache.Add(_realData[c], (ulong)c);
                    _revBuildCache.Add((ulong)c, _realData[c]);
                }
                _realData = null;
                _addingFinished = false;
            }
        }
        public string GetString(ulong val)
        {
            if(val==NullString)
                return null;
            if(val==BlankString)
                return "";

            // After finishing, the id is used directly as an array index; while editing, it goes
            // through the reverse dictionary, where an id never handed out throws
            // KeyNotFoundException.
            if(_addingFinished)
                return _realData[val];
            else
            {
                return _revBuildCache[val];
            }
        }

        public void Dispose()
        {

        }
    }
}
