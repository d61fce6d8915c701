using RENLAREL.Contributions;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// Values follow declaration order, so inserting a member shifts later values.
    /// </summary>
    public enum CodeStatus
	{
		ReleasedCode,//E.g. KK2a.23
		UnreleasedCodeNew,// E.g. KK2a.9
		UnreleasedCode,// E.g. KK2.2
		NoCode,// E.g. X105h
		Missing, // e.g. KK2.1 in foundation
		NA // no mms code!
	}
}
