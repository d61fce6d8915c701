/*
 * Stores strings in a stream, each as its encoded bytes followed by the encoded '♚' delimiter, and
 * uses the byte offset where a string starts as its id. The top three values of the id range are
 * reserved for null, the empty string and an unknown string. While editing, a dictionary maps
 * strings to offsets so each distinct string is written only once. EditingFinished keeps only the
 * offsets, and ReopenEditing reads each string back from the stream. The stream is flushed and
 * disposed together with this object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RENLAREL.StringStreamNS
{
    /// <summary>
    /// Saves strings into 32bit address spaces. Starts at 0 and ends at 3 billion plus.
    /// </summary>
    public class StringStream: IDisposable,IStringHolder
    {
        readonly char delim = '♚';
        readonly Stream _theStream;
        readonly Encoding _theEncoding;
        readonly bool _useUint=true;
        bool _addingFinished = false;
        Dictionary<string, ulong> _buildCache = new Dictionary<string, ulong>();
        long _lastpos = 0;
        readonly byte[] _delim;
        ulong[] _allItems;
        /// <summary>
        /// With the 32-bit range the sentinels are 4294967295, 4294967294 and 4294967293; otherwise
        /// they are the three largest ulong values.
        /// </summary>
        public ulong NullString
        {
            get 
            {
                if (_useUint)
                    return 4294967295;
                return ulong.MaxValue;
            }
        }

        public ulong BlankString
        {
            get
            {
                if (_useUint)
                    return 4294967294;
                return ulong.MaxValue - 1;
            }
        }

        public ulong DoesNotExist
        {
            get
            {
                if (_useUint)
                    return 4294967293;
                return ulong.MaxValue - 2;
            }
        }

        public bool IsEditingFinished
        {
            get { return _addingFinished; }
        }

        public StringStream(Stream theStream, Encoding theEncoding,bool useUintRange)
        {
            _theStream = theStream;
            _theEncoding = theEncoding;
            // The delimiter's byte length depends on the encoding; in UTF-8, '♚' takes 3 bytes.
            _delim = _theEncoding.GetBytes(delim.ToString());
            _useUint = useUintRange;
        }
        void WriteDelim()
        {
            foreach (var b in _delim)
                _theStream.WriteByte(b);
        }
        public ulong PushString(string str)
        {
            if (_addingFinished)
                throw new InvalidOperationException("Cannot write after adding is finished!");
            if (str == null)
                return NullString;
            if (str == "")
                return BlankString;
            if (_buildCache.ContainsKey(str))
            {
                return _buildCache[str];
            }

            byte[] arrs = _theEncoding.GetBytes(str);

            // Moves back to the end of the last written string, because GetString may have moved
            // the stream, so each new string is appended.
            _theStream.Position = _lastpos;
            long stpos = _theStream.Position;
            foreach (var b in arrs)
                _theStream.WriteByte(b);
            WriteDelim();
            // In UTF-8 from offset 0, "ab" writes 2 bytes plus the 3-byte delimiter, returns 0 and
            // leaves _lastpos at 5.
            _lastpos = _theStream.Position;

            // Keeps every returned offset below the reserved sentinels in the 32-bit range; the
            // bytes are already in the stream when this throws.
            if (_useUint && _lastpos > 4294967292)
                throw new Exception("Overflow occurred! Try setting useuint=false");
            
            
            _buildCache.Add(str, (ulong)stpos);
            return (ulong)stpos;
        }

        public ulong GetOffset(string str)
        {
            if (_addingFinished)
                throw new InvalidOperationException("Cannot use this after adding is finished!");
            if (str == null)
                return NullString;
            if (str == "")
                return BlankString;
            if (_buildCache.ContainsKey(str))
            {
                return _buildCache[str];
            }
            return DoesNotExist;
        }

        public void EditingFinished()
        {
            _addingFinished = true;
            _allItems = _buildCache.Values.ToArray();
            _buildCache = null;
        }

        public void ReopenEditing()
        {
            // Each stored offset is read back through GetString, so the stream must still be
            // readable and seekable here.
            _buildCache = new();
            foreach (var t in _allItems)
            {
                var data = GetString(t);
                _buildCache.Add(data, t);
            }
            _allItems = null;
            _addingFinished = false;
        }
        public string GetString(ulong val)
        {

            //Note that only 32 bits of data are used since ULONG is 64 bit!
            if (val == NullString)
                return null;
            if (val == BlankString)
                return "";
            // Reads one character at a time from the id's offset until the delimiter or the end of
            // the stream; a stored string that contains '♚' reads back only up to that character.
            StreamReader sr = new StreamReader(_theStream, _theEncoding);
            StringBuilder sb = new ();
            Span<char> chs = stackalloc char[1];
            _theStream.Seek((long)val, SeekOrigin.Begin);
            while (sr.Read(chs)==1)
            {
                char ch = chs[0];
                if (ch == delim )
                    break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            _theStream.Flush();
            _theStream.Dispose();
        }
    }
}
