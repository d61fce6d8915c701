/*
 * IndexInfoLinearization extends IndexInfo with linearization data, most of which lives in the
 * shared linearization record found by SharedIndexInfoNo in the repository. Apart from inherited
 * members, the instance serializes with protobuf only a raw URI string for logically defined
 * entries, a stem title number and foundation ancestor numbers. URIs are rebuilt from a base URI,
 * the linearization number and a residual suffix, or taken from the stored string. Anchor concepts
 * and codes are then looked up in an ILinearization by that URI.
 */
using System.Text;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using ProtoBuf;

namespace RENLAREL.NewIndex;
/// <summary>
/// A <see cref="IndexInfoLinearization"/> extends upon a <see cref="IndexInfo"/> instance
/// with additional information that is only relevant for a linearization.
/// This can be helpful for restricting search e.g. bit like search restriction on types/kinds of properties
/// in Google
/// </summary>
[ProtoContract]
public class IndexInfoLinearization : IndexInfo, ILinearizationSupportingIndexInfo {
    /// <summary>
    /// Non-null only for logically defined entries (set by IndexInfoFactory); when present it is
    /// returned verbatim instead of a rebuilt URI.
    /// </summary>
    [ProtoMember(6)]
    internal string _linearizationUriAsString;
    [ProtoMember(10)]
    int _stemTitleIndexInfoNo;
    [ProtoMember(11)]
    int[] _foundationAncestors;

    public SharedIndexInfoLinearization SharedLinearizationBasicIndexInfo(SharedIndexRepository sharedRepo) {
        return sharedRepo.GetSharedLinearizationIndexInfo(SharedIndexInfoNo);
    }
    internal override SharedIndexInfo SharedBasicIndexInfo(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).SharedIndexInfo(sharedRepo);
    }
    public override string UniqueConceptId(SharedIndexRepository sharedRepo) {
        // Joining foundation number, linearization number and residual state with "|" keeps the
        // plain, "other" and "unspecified" residuals of one concept distinct.
        return $"{FoundationUriNo(sharedRepo)}|{LinearizationUriNo(sharedRepo)}|{(int)ResidualState(sharedRepo)}";
    }

    public string GetLinearizationURI(string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex = null) {
        return GetCodableLinearizationURI(linUri, sharedRepo);
    }

    /// <summary>
    /// Example: base "lin", linearization number 123 and OtherRes give "lin/123/other"; a slash is
    /// added only when the base lacks one.
    /// </summary>
    private string GetCodableLinearizationURI(string linUri, SharedIndexRepository sharedRepo) {
        if (_linearizationUriAsString == null) {
            StringBuilder sb = new StringBuilder(linUri);
            if (!linUri.EndsWith("/")) {
                sb.Append("/");
            }
            sb.Append(SharedLinearizationBasicIndexInfo(sharedRepo).LinearizationUriNo);
            if (ResidualState(sharedRepo) == NewIndex.ResidualState.OtherRes) {
                sb.Append("/other");
            } else if (ResidualState(sharedRepo) == NewIndex.ResidualState.UnspecifiedRes) {
                sb.Append("/unspecified");
            }
            return sb.ToString();
        } else {
            return _linearizationUriAsString;
        }
    }

    /// <summary>
    /// Only a marker found before the first space is removed. "/other" is checked first, and a
    /// marker at index 0 or in a string without a space is left alone. Example: "a/1/other / b/2"
    /// has its space at 9 and "/other" at 3, giving "a/1 / b/2".
    /// </summary>
    public static string RemoveUnspecifiedOrOtherFromStem(string uri) {
        int iStart = uri.IndexOf(" ");
        int iOfUnspecified = uri.IndexOf("/unspecified");
        int iOfOther = uri.IndexOf("/other");
        int index;
        int removing;
        if (iOfOther > 0 && iOfOther < iStart) {
            index = iOfOther;
            removing = "/other".Length;
        } else if (iOfUnspecified > 0 && iOfUnspecified < iStart) {
            index = iOfUnspecified;
            removing = "/unspecified".Length;
        } else {
            return uri;
        }
        return uri.Substring(0, index) + uri.Substring(index + removing);

    }


    /// <summary>
    /// For logically defined entries the stem is the stored string up to the first space found at
    /// or after index 30. That is the first component of a composite joined by " / " or " &amp; ".
    /// An exception is thrown when no such space exists or the string was never set.
    /// </summary>
    public string GetLinearizationStemURI(string linUri, SharedIndexRepository sharedRepo) {
        if (Type(sharedRepo) != PropertyValueTypeEnum.UnderShoreLineLogicallyDefined) {
            return GetLinearizationURI(linUri, sharedRepo);
        }
        if (_linearizationUriAsString != null) {
            int ix = _linearizationUriAsString.IndexOf(' ', 30);
            if (ix > 0) {
                return _linearizationUriAsString.Substring(0, ix);
            } else {
                throw new Exception("Undershoreline logically defined entities should have \" / \" or \" & \" in them");
            }

        } else {
            throw new Exception("Undershoreline logically defined entities should have linuri as string");
        }

    }

    /// <summary>
    /// The anchor is the concept the linearization returns for the stem URI, which for a composite
    /// is its first component.
    /// </summary>
    public ILinearizationConcept GetLinearizationAnchor(ILinearization lin, SharedIndexRepository sharedRepo) {
        string linUri = this.GetLinearizationStemURI(lin.URI, sharedRepo);
        return lin.GetLinearizationConceptByLinUri(linUri);
    }


    /// <summary>
    /// Each of these accessors performs a repository lookup by SharedIndexInfoNo on every call;
    /// nothing is cached on the instance.
    /// </summary>
    public ResidualState ResidualState(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).ResidualState;
    }

    public bool IsXChapter(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).IsXChapter;
    }

    public bool IsQualifier(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).IsQualifier;
    }

    public bool UsedInMedicalCodingSearch(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).UsedInMedicalCodingSearch;
    }

    public bool UsedInBrowserStyleSearch(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).UsedInBrowserStyleSearch;
    }
    public override PropertyValueTypeEnum Type(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).Type;
    }
    public int LinearizationUriNo(SharedIndexRepository sharedRepo) {
        return SharedLinearizationBasicIndexInfo(sharedRepo).LinearizationUriNo;
    }

    /// <summary>
    /// Works only when the index's ontology is itself an ILinearization; otherwise a
    /// RENLARELException is thrown.
    /// </summary>
    public ILinearizationConcept GetLinearizationAnchor(SingleIndex theIndex, SharedIndexRepository sharedRepo) {
        if (theIndex.TheOntology is ILinearization lin) {
            return GetLinearizationAnchor(lin, sharedRepo);
        } else {
            throw new RENLARELException("GetLinearizationAnchor requires the index to be an index of a linearization");
        }
    }

    /// <summary>
    /// Set foundation ancestors which are used in foundation buildings (not most updated results)
    /// </summary>
    /// <param name="ancestorUris"></param>
    public void SetFoundationAncestors(IEnumerable<string> ancestorUris) {
        SetAncestorsBase(ancestorUris, ref _foundationAncestors);
    }

    /// <summary>
    /// A Title entry returns its own array, or an empty one if none was set. Any other entry asks
    /// the entry at TitleIndexInfoNo, which must be an IndexInfoLinearization or the cast throws.
    /// </summary>
    public int[] GetFoundationAncestors(SingleIndex index, SharedIndexRepository sharedRepo) {
        if (TermType(sharedRepo) == RENLAREL.NewIndex.TermType.Title) {
            if (_foundationAncestors == null) {
                return [];
            } else {
                return _foundationAncestors;
            }
        } else {
            return ((IndexInfoLinearization)index.GetIndexInfoFromNo(TitleIndexInfoNo)).GetFoundationAncestors(index, sharedRepo);
        }
    }

    public int StemTitleIndexInfoNo {
        get {
            return _stemTitleIndexInfoNo;
        }
        set {
            _stemTitleIndexInfoNo = value;
        }
    }

    /// <summary>
    /// Example: "A &amp; B / C" becomes "A@&amp;B@!C", splits into "A", "&amp;B" and "!C", and
    /// yields codeA&amp;codeB/codeC. The first character of each later piece marks its separator
    /// and is stripped before lookup. Any unresolved component returns "ERR!".
    /// </summary>
    public string GetCode(ILinearization lin, SharedIndexRepository sharedRepo) {
        if (Type(sharedRepo) == PropertyValueTypeEnum.UnderShoreLineLogicallyDefined) {
            string[] strngs = _linearizationUriAsString.Replace(" & ", "@&").Replace(" / ", "@!").Split('@');
            string retVal = "";
            bool isFirst = true;
            foreach (string curr in strngs) {
                string symb;
                if (isFirst) {
                    symb = "";
                } else if (curr.StartsWith("&")) {
                    symb = "&";
                } else {
                    symb = "/";
                }
                string useStr = isFirst ? curr : curr.Substring(1);
                ILinearizationConcept lcomp = lin.GetLinearizationConceptByLinUri(useStr);
                if (lcomp == null) {
                    return "ERR!";
                }
                string code = lcomp.TheCode;
                retVal = retVal + symb + code;
                isFirst = false;
            }
            return retVal;
        } else {
            return GetLinearizationAnchor(lin, sharedRepo).TheCode;
        }
    }
}
