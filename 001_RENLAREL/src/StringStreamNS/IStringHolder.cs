using System;

namespace RENLAREL.StringStreamNS
{
    /// <summary>
    /// Strings are stored by 64-bit offset; three sentinel offsets tell apart blank, null and
    /// never-existing strings.
    /// </summary>
    public interface IStringHolder
    {
        bool IsEditingFinished { get; }
        UInt64 BlankString   { get; } // string has existed but has empty length
        UInt64 DoesNotExist  { get; } // string is null and has never existed
        UInt64 NullString { get; } // string has existed but its actual value never set/is null
        /// <summary>
        /// Editing must finish before the store is read; ReopenEditing allows new pushes again.
        /// </summary>
        void EditingFinished();
        UInt64 GetOffset(string str);
        string GetString(UInt64 val);
        /// <summary>
        /// Returns the offset that GetString later turns back into the string.
        /// </summary>
        UInt64 PushString(string str);
        void ReopenEditing();
        void Dispose();
    }
}
