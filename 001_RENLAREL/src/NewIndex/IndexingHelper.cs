/*
 * Static helpers that pack jagged integer lists into a length-prefixed Int32 byte format and back,
 * pull numeric ids out of URI strings, and combine ascending id arrays by intersection, union and
 * difference, mostly as lazy iterators that move parallel cursors. The
 * SharedGenericIndexInfoNumber overloads repeat the int algorithms but compare and store only the
 * Number member. Other helpers give ontology concepts base-36 sorting labels, insert highlight
 * markers into labels from token offsets, validate subtree filters, and enumerate combinations and
 * partitions of index ranges. Every merge helper assumes ascending input and none of them checks
 * it.
 */
using System.Text;
using RENLAREL.InMemory;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.NewIndex;
/// <summary>
/// Keeps no static state. The only public members that change their arguments are
/// CheckAndInitializeSortingLabel, which edits the ontology, and RemoveContiguousSubsequences,
/// which edits the list.
/// </summary>
public static class IndexingHelper
{
    /// <summary>
    /// The layout is the outer count, then for each inner list its count followed by its values,
    /// all as 4-byte Int32 values from BinaryWriter. For example, [[1,2],[3]] becomes the ints
    /// 2,2,1,2,1,3, which is 24 bytes.
    /// </summary>
    public static byte[] ConvertToByteArray(IEnumerable<IList<int>> jagged)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);

        // jagged is enumerated twice, once by Count and once by foreach, so a lazily computed
        // sequence must yield the same items both times for the count prefix to match.
        writer.Write(jagged.Count());
        foreach (IList<int> inner in jagged)
        {
            writer.Write(inner.Count());
            foreach (int val in inner)
            {
                writer.Write(val);
            }
        }
        // Closing the writer flushes it before the buffer is copied, and MemoryStream.ToArray
        // still returns the contents after the stream is closed.
        writer.Close();
        byte[] result = stream.ToArray();
        stream.Close();
        return result;
    }
    /// <summary>
    /// Reads back the layout written by ConvertToByteArray. Input that is cut short makes
    /// BinaryReader throw EndOfStreamException.
    /// </summary>
    public static int[][] ConvertToJagged(byte[] input)
    {
        using MemoryStream reader = new(input);
        using BinaryReader bwr = new(reader);
        int len = bwr.ReadInt32();
        int[][] jagged = new int[len][];
        for (int i = 0; i < len; i++)
        {
            int innerlen = bwr.ReadInt32();
            int[] innerval = new int[innerlen];
            for (int j = 0; j < innerlen; j++)
            {
                innerval[j] = bwr.ReadInt32();
            }
            jagged[i] = innerval;
        }
        return jagged;
    }
    /// <summary>
    /// Writes the same byte layout as the int overload but stores only each element's Number, so
    /// either reader can decode the result.
    /// </summary>
    public static byte[] ConvertToByteArray(IEnumerable<IList<SharedGenericIndexInfoNumber>> jagged)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);

        writer.Write(jagged.Count());
        foreach (IList<SharedGenericIndexInfoNumber> inner in jagged)
        {
            writer.Write(inner.Count());
            foreach (SharedGenericIndexInfoNumber val in inner)
            {
                writer.Write(val.Number);
            }
        }
        writer.Close();
        byte[] result = stream.ToArray();
        stream.Close();
        return result;
    }
    /// <summary>
    /// Decodes the shared layout into new arrays and assigns each Int32 it reads to the Number of
    /// the element at that position.
    /// </summary>
    public static SharedGenericIndexInfoNumber[][] ConvertToJaggedSharedGenericIndexInfoNumber(byte[] input)
    {
        using MemoryStream reader = new(input);
        using BinaryReader bwr = new(reader);
        int len = bwr.ReadInt32();
        SharedGenericIndexInfoNumber[][] jagged = new SharedGenericIndexInfoNumber[len][];
        for (int i = 0; i < len; i++)
        {
            int innerlen = bwr.ReadInt32();
            SharedGenericIndexInfoNumber[] innerval = new SharedGenericIndexInfoNumber[innerlen];
            for (int j = 0; j < innerlen; j++)
            {
                innerval[j].Number = bwr.ReadInt32();
            }
            jagged[i] = innerval;
        }
        return jagged;
    }

    /// <summary>
    /// Parses the text after the last '/', so "a/b/123" gives 123. Convert.ToInt32 throws
    /// FormatException when that segment is not a number, which includes a URI that ends with '/'.
    /// </summary>
    public static int GetFoundationUriNumberFromUri(string uri)
    {
        return Convert.ToInt32(uri.Split('/').Last());
    }
    public static int GetLinearizationUriNumberFromUri(string uri)
    {
        // Only the text before the first space is kept.
        uri = uri.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries).First();
        string[] uriSplit = uri.Split('/');
        // For a URI ending with "other" or "unspecified" the number is the second-to-last segment,
        // so "x/123/other" gives 123, while "x/123" takes its number from the last segment.
        if (uri.EndsWith("other") || uri.EndsWith("unspecified"))
        {

            return Convert.ToInt32(uriSplit.Skip(uriSplit.Count() - 2).Take(1).First());
        }
        else
        {
            return Convert.ToInt32(uriSplit.Last());
        }
    }

    /// <summary>
    /// Walks both ascending arrays with two pointers, advancing the side that holds the smaller
    /// value, and returns true at the first equal pair. It takes at most m+n steps, and an empty
    /// array gives false.
    /// </summary>
    public static bool IntersectSortedArraysHasAnyMemeber(int[] arr1, int[] arr2)
    {
        int m = arr1.Length;
        int n = arr2.Length;

        int i = 0, j = 0;
        while (i < m && j < n)
        {
            if (arr1[i] < arr2[j])
            {
                i++;
            }
            else if (arr2[j] < arr1[i])
            {
                j++;
            }
            else // if arr1[i] == arr2[j]
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the same two-pointer test on sequences, reading each one only as far as the first
    /// common value.
    /// </summary>
    public static bool IntersectSortedEnumsHasAnyMemeber(IEnumerable<int> arr1, IEnumerable<int> arr2)
    {
        IEnumerator<int> e1 = arr1.GetEnumerator();
        IEnumerator<int> e2 = arr2.GetEnumerator();
        bool e1HasNext = e1.MoveNext();
        bool e2HasNext = e2.MoveNext();

        while (e1HasNext && e2HasNext)
        {
            if (e1.Current < e2.Current)
            {
                e1HasNext = e1.MoveNext();
            }
            else if (e2.Current < e1.Current)
            {
                e2HasNext = e2.MoveNext();
            }
            else // if current elements are equal
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lazily yields the values common to both arrays. Each equal pair uses up one element from
    /// each side, so [1,1,2] and [1,1,3] yield 1,1.
    /// </summary>
    public static IEnumerable<int> IntersectSortedArrays(int[] arr1, int[] arr2)
    {
        int m = arr1.Length;
        int n = arr2.Length;

        int i = 0, j = 0;
        while (i < m && j < n)
        {
            if (arr1[i] < arr2[j])
            {
                i++;
            }
            else if (arr2[j] < arr1[i])
            {
                j++;
            }
            else // if arr1[i] == arr2[j]
            {
                yield return arr2[j];
                j++;
                i++;
            }
        }
    }
    /// <summary>
    /// Lazily yields the elements of A that B does not match. Each B element cancels at most one
    /// equal A element, so A=[1,1,2] and B=[1] yield 1,2.
    /// </summary>
    public static IEnumerable<int> AExceptB(int[] arrA, int[] arrB)
    {
        int m = arrA.Length;
        int n = arrB.Length;

        int i = 0, j = 0;
        while (i < m)
        {
            // Once B is used up (j >= n), every remaining A element is yielded, and the
            // short-circuit stops arrB[j] from being read out of range.
            if (j >= n || arrA[i] < arrB[j])
            {
                yield return arrA[i];
                i++;
            }
            else if (arrB[j] < arrA[i])
            {
                j++;
            }
            else
            {
                j++;
                i++;
            }
        }
    }

    /// <summary>
    /// Compares by Number only and yields the element from arr2.
    /// </summary>
    public static IEnumerable<SharedGenericIndexInfoNumber> IntersectSortedArrays(SharedGenericIndexInfoNumber[] arr1, SharedGenericIndexInfoNumber[] arr2)
    {
        int m = arr1.Length;
        int n = arr2.Length;

        int i = 0, j = 0;
        while (i < m && j < n)
        {
            if (arr1[i].Number < arr2[j].Number)
            {
                i++;
            }
            else if (arr2[j].Number < arr1[i].Number)
            {
                j++;
            }
            else // if arr1[i] == arr2[j]
            {
                yield return arr2[j];
                j++;
                i++;
            }
        }
    }
    /// <summary>
    /// Merges two ascending arrays and emits an equal pair once, so [1,3] and [2,3,4] give 1,2,3,4.
    /// </summary>
    public static IEnumerable<int> UnionSortedArrays(int[] arr1, int[] arr2)
    {
        int m = arr1.Length;
        int n = arr2.Length;

        int i = 0, j = 0;
        while (i < m && j < n)
        {
            if (arr1[i] < arr2[j])
            {
                yield return arr1[i++];
            }
            else if (arr2[j] < arr1[i])
            {
                yield return arr2[j++];
            }
            else
            {
                yield return arr2[j];
                j++;
                i++;
            }
        }
        while (i < m)
        {
            yield return arr1[i++];
        }
        while (j < n)
        {
            yield return arr2[j++];
        }
    }

    /// <summary>
    /// Does a k-way merge that emits a value once even when several arrays hold it. Each round
    /// first moves any cursor that sits on the value just emitted, then picks the smallest current
    /// value, taking the lowest array index on ties. With [1,3] and [3,5], the first round emits 1,
    /// the second emits 3 from array 0, and the third moves array 1 past its 3 and emits 5.
    /// </summary>
    public static IEnumerable<int> UnionMultipleSortedArrays(IReadOnlyList<int[]> arr)
    {
        int len = arr.Count();
        if (len == 0)
        {
            yield break;
        }

        int[] indices = new int[len];
        bool[] active = new bool[len];
        for (int i = 0; i < len; i++)
        {
            active[i] = arr[i].Length > 0;
        }
        // Starts at -1, so with non-negative values nothing is skipped in the first round.
        int lastReturned = -1;
        while (true)
        {
            int minElement = int.MaxValue;
            int minElementEnumIndex = -1;
            for (int i = 0; i < len; i++)
            {
                if (active[i])
                {
                    if (arr[i][indices[i]] == lastReturned)
                    {
                        indices[i]++;
                        active[i] = indices[i] < arr[i].Length;
                    }
                    if (active[i])
                    {
                        if (arr[i][indices[i]] < minElement)
                        {
                            minElement = arr[i][indices[i]];
                            minElementEnumIndex = i;
                        }
                    }
                }
            }
            // int.MaxValue means no active array lowered the minimum, so every array is used up
            // and the merge ends.
            if (minElement == int.MaxValue)
            {
                break;
            }
            lastReturned = minElement;
            yield return lastReturned;
            indices[minElementEnumIndex]++;
            active[minElementEnumIndex] = indices[minElementEnumIndex] < arr[minElementEnumIndex].Length;
        }
    }
    /// <summary>
    /// Runs the same merge on Number values. The item it yields is lastReturned with Number set to
    /// the current minimum, not an element taken from the input arrays.
    /// </summary>
    public static IEnumerable<SharedGenericIndexInfoNumber> UnionMultipleSortedArrays(IReadOnlyList<SharedGenericIndexInfoNumber[]> arr)
    {
        int len = arr.Count();
        if (len == 0)
        {
            yield break;
        }

        int[] indices = new int[len];
        bool[] active = new bool[len];
        for (int i = 0; i < len; i++)
        {
            active[i] = arr[i].Length > 0;
        }
        SharedGenericIndexInfoNumber lastReturned = new SharedGenericIndexInfoNumber() { Number = -1 };
        while (true)
        {
            int minElement = int.MaxValue;
            int minElementEnumIndex = -1;
            for (int i = 0; i < len; i++)
            {
                if (active[i])
                {
                    if (arr[i][indices[i]].Number == lastReturned.Number)
                    {
                        indices[i]++;
                        active[i] = indices[i] < arr[i].Length;
                    }
                    if (active[i])
                    {
                        if (arr[i][indices[i]].Number < minElement)
                        {
                            minElement = arr[i][indices[i]].Number;
                            minElementEnumIndex = i;
                        }
                    }
                }
            }
            if (minElement == int.MaxValue)
            {
                break;
            }
            lastReturned.Number = minElement;
            yield return lastReturned;
            indices[minElementEnumIndex]++;
            active[minElementEnumIndex] = indices[minElementEnumIndex] < arr[minElementEnumIndex].Length;
        }

    }

    /// <summary>
    /// Yields, in order, the elements of intersect whose Number occurs in at least one unions
    /// array, without building the union. Each pass compares every active union cursor with the
    /// current intersect element. A match yields and advances both, a smaller union value advances
    /// that cursor, and a larger one counts as jumped. With unions [[2,5],[3]] and intersect
    /// [1,3,5], pass one drops 1, pass two moves 2 to 5 and matches 3, and pass three matches 5 and
    /// stops.
    /// </summary>
    public static IEnumerable<SharedGenericIndexInfoNumber> UnionMultipleSortedArraysAndIntersectWith(IReadOnlyList<SharedGenericIndexInfoNumber[]> unions, SharedGenericIndexInfoNumber[] intersect)
    {
        if(intersect.Length == 0)
        {
            yield break;
        }
        int unionCount = unions.Count();
        if (unionCount == 0)
        {
            yield break;
        }

        int[] indices = new int[unionCount];
        bool[] active = new bool[unionCount];
        // Counts used-up union arrays, starting with the empty ones, so that the search stops when
        // the last non-empty array runs out.
        int inactives = 0;
        for (int i = 0; i < unionCount; i++)
        {
            if (unions[i].Length != 0)
            {
                active[i] = true;
            }
            else
            {
                inactives++;
            }
        }
        int intersectIndex = 0;

        while (true)
        {
            // Counts arrays that cannot reach the current target because they are inactive or
            // already past it. When every array is counted, no union holds that value and
            // intersect moves on.
            int jumped = 0;
            for (int i = 0; i < unionCount; i++)
            {
                if (!active[i])
                {
                    jumped++;
                    continue;
                }

                // After a match intersectIndex has already advanced, so the later arrays in the
                // same pass are compared with the next target.
                if (unions[i][indices[i]].Number == intersect[intersectIndex].Number)
                {
                    yield return intersect[intersectIndex];
                    intersectIndex++;
                    if(intersectIndex == intersect.Length)
                    {
                        yield break;
                    }
                    indices[i] += 1;
                    if (indices[i] == unions[i].Length)
                    {
                        inactives++;
                        if (inactives == unionCount)
                        {
                            yield break;
                        }
                        active[i] = false;
                    }
                    continue;
                }
                if (unions[i][indices[i]].Number < intersect[intersectIndex].Number)
                {
                    indices[i] += 1;
                    if (indices[i] == unions[i].Length)
                    {
                        inactives++;
                        if (inactives == unionCount)
                        {
                            yield break;
                        }
                        active[i] = false;
                    }
                    continue;
                }
                // The union value is past the target, so this array waits for intersect to catch
                // up.
                jumped++;
            }
            if(jumped == unionCount)
            {
                intersectIndex++;
                if (intersectIndex == intersect.Length)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sequence version of UnionMultipleSortedArrays that uses the same rounds and drives one
    /// enumerator per input with MoveNext. sorteds is enumerated twice, by Count and by Select.
    /// </summary>
    public static IEnumerable<int> UnionSortedEnumerables(IEnumerable<IEnumerable<int>> sorteds)
    {
        int len = sorteds.Count();
        if (len == 0)
        {
            yield break;
        }

        IEnumerator<int>[] enumerators = sorteds.Select(e => e.GetEnumerator()).ToArray();
        bool[] active = new bool[len];
        for (int i = 0; i < len; i++)
        {
            active[i] = enumerators[i].MoveNext();
        }
        int lastReturned = -1;
        while (true)
        {
            int minElement = int.MaxValue;
            int minElementEnumIndex = -1;
            for (int i = 0; i < len; i++)
            {
                // active is checked first, so Current is never read from an enumerator that has
                // run out.
                if (active[i] && enumerators[i].Current == lastReturned)
                {
                    active[i] = enumerators[i].MoveNext();
                }
                if (active[i])
                {
                    if (enumerators[i].Current < minElement)
                    {
                        minElement = enumerators[i].Current;
                        minElementEnumIndex = i;
                    }
                }
            }
            if (minElement == int.MaxValue)
            {
                break;
            }
            lastReturned = minElement;
            yield return lastReturned;
            active[minElementEnumIndex] = enumerators[minElementEnumIndex].MoveNext();
        }
        // The enumerators are disposed only after the merge has run to its end.
        for (int i = 0; i < len; i++)
        {
            enumerators[i].Dispose();
        }
    }

    /// <summary>
    /// Lazily yields values found in every ascending array. Each round takes the largest current
    /// value; if all cursors agree it is emitted and all of them advance, otherwise each lagging
    /// cursor moves until it reaches at least that value. With [1,3,5] and [3,4,5], rounds move 1
    /// to 3, emit 3, move 4 to 5, emit 5, and then array 0 runs out. Each array needs at least one
    /// element, because first elements are read without a length check.
    /// </summary>
    public static IEnumerable<int> IntersectMultipleSortedArrays(IReadOnlyList<int[]> arrays)
    {
        int arrayCount = arrays.Count();
        if (arrayCount == 0)
        {
            yield break;
        }
        int[] indices = new int[arrayCount];

        while (true)
        {
            int compareWith = arrays[0][indices[0]];
            bool allEqual = true;
            for (int i = 1; i < arrayCount; i++)
            {
                int cur = arrays[i][indices[i]];
                if (compareWith < cur)
                {
                    allEqual = false;
                    compareWith = cur;
                }
                else if (compareWith > cur)
                {
                    allEqual = false;
                }
            }
            //compareWith of all is equal
            if (allEqual) //same
            {
                yield return arrays[0][indices[0]];
                // Stops as soon as any array runs out, since no later value can then be common to
                // all arrays.
                for (int i = 0; i < arrayCount; i++)
                {
                    indices[i]++;
                    if(indices[i] >= arrays[i].Length)
                    {
                        yield break;
                    }
                }
            }
            else //bigger
            {
                // Cursors already at the maximum stay where they are. A cursor that overshoots it
                // leaves a larger maximum, which the next round recomputes.
                for (int i = 0; i < arrayCount; i++)
                {
                    if (arrays[i][indices[i]] != compareWith)
                    {
                        do
                        {
                            indices[i]++;
                            if (indices[i] >= arrays[i].Length)
                            {
                                yield break;
                            }
                        } while (arrays[i][indices[i]] < compareWith);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same algorithm on Number values. The element it yields is the one from arrays[0].
    /// </summary>
    public static IEnumerable<SharedGenericIndexInfoNumber> IntersectMultipleSortedArrays(IReadOnlyList<SharedGenericIndexInfoNumber[]> arrays)
    {
        int arrayCount = arrays.Count();
        if (arrayCount == 0)
        {
            yield break;
        }
        int[] indices = new int[arrayCount];

        while (true)
        {
            int compareWith = arrays[0][indices[0]].Number;
            bool allEqual = true;
            for (int i = 1; i < arrayCount; i++)
            {
                SharedGenericIndexInfoNumber cur = arrays[i][indices[i]];
                if (compareWith < cur.Number)
                {
                    allEqual = false;
                    compareWith = cur.Number;
                }
                else if (compareWith > cur.Number)
                {
                    allEqual = false;
                }
            }
            //compareWith of all is equal
            if (allEqual) //same
            {
                yield return arrays[0][indices[0]];
                for (int i = 0; i < arrayCount; i++)
                {
                    indices[i]++;
                    if (indices[i] >= arrays[i].Length)
                    {
                        yield break;
                    }
                }
            }
            else //bigger
            {
                for (int i = 0; i < arrayCount; i++)
                {
                    if (arrays[i][indices[i]].Number != compareWith)
                    {
                        do
                        {
                            indices[i]++;
                            if (indices[i] >= arrays[i].Length)
                            {
                                yield break;
                            }
                        } while (arrays[i][indices[i]].Number < compareWith);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Intersects like IntersectMultipleSortedArrays but carries a running maximum between rounds
    /// instead of rescanning for it. It needs at least one array, and every array must be
    /// non-empty.
    /// </summary>
    public static IEnumerable<int> IntersectMultipleArraysAlt(IReadOnlyList<int[]> arrays)
    {
        int arrayCount = arrays.Count();
        int[] indices = new int[arrayCount];

        // max only grows, because each later assignment stores a value that is at least as large.
        int max = arrays[0][indices[0]];
        for (int i = 1; i < arrayCount; i++)
        {
            int cur = arrays[i][indices[i]];
            if (max < cur)
            {
                max = cur;
            }
        }
        while (true)
        {
            bool allEqual = true;
            for (int i = 0; i < arrayCount; i++)
            {
                int cur = arrays[i][indices[i]];
                if (max != cur)
                {
                    allEqual = false;
                    break;
                }
            }
            //compareWith of all is equal
            if (allEqual) //same
            {
                yield return arrays[0][indices[0]];
                for (int i = 0; i < arrayCount; i++)
                {
                    indices[i]++;
                    if (indices[i] >= arrays[i].Length)
                    {
                        yield break;
                    }
                    if (arrays[i][indices[i]] > max)
                    {
                        max = arrays[i][indices[i]];
                    }
                }
            }
            else //bigger
            {
                for (int i = 0; i < arrayCount; i++)
                {
                    if (arrays[i][indices[i]] != max)
                    {
                        do
                        {
                            indices[i]++;
                            if (indices[i] >= arrays[i].Length)
                            {
                                yield break;
                            }
                        } while (arrays[i][indices[i]] < max);
                        // Raising max here makes the later arrays in this pass chase this array's
                        // position, and the earlier arrays catch up in the next round.
                        max = arrays[i][indices[i]];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Order-sensitive hash. An empty array gives -1 and a single element gives that element.
    /// Otherwise the hash starts at the length and folds in each value with multiplier 563: [1,2]
    /// gives 2*563+1=1127, then 1127*563+2=634503, while [2,1] gives 635065. Overflow wraps unless
    /// the build enables checked arithmetic.
    /// </summary>
    public static int GetHash(int[] array)
    {
        int hash = array.Length;
        if(hash == 0)
        {
            return -1;
        }
        if (hash == 1)
        {
            return array[0];
        }
        for (int i = 0; i < array.Length; i++)
        {
            hash = (hash * 563) + array[i];
        }
        return hash;
    }

    /// <summary>
    /// Builds digits from least to most significant, inserting each one at the front. The do-while
    /// makes 0 give "0", and 37 gives "11".
    /// </summary>
    private static string ToBase36(ulong value)
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        StringBuilder sb = new(13); // 36<sup>13</sup> is roughly ulong.MaxValue
        do
        {
            sb.Insert(0, chars[(byte)(value % 36)]);
            value /= 36;
        } while (value != 0);
        return sb.ToString();
    }
    /// <summary>
    /// Runs only when the ontology has no SortingLabel property. It adds the property and stores a
    /// label on every traversable concept, making the changes between ReopenEditing and
    /// EditingFinished on the StringHolder.
    /// </summary>
    public static void CheckAndInitializeSortingLabel(InMemoryOntology icd11)
    {
        if(icd11.GetProperty("SortingLabel") == null)
        {
            InMemoryProperty sortingLabelProperty = new InMemoryProperty("SortingLabel", "Sorting Label", typeof(InMemorySimpleString), PropertyCardinalities.Single, false, "", false, "");
            icd11.AddProperty(sortingLabelProperty);
            icd11.StringHolder!.ReopenEditing();
            ulong i = 0;
            foreach (InMemoryConcept c in icd11.TraversableConcepts())
            {
                // Labels are base-36 counters padded to four characters, so 0 gives "0000" and 37
                // gives "0011". Because digits sort before letters, ordinal order of labels
                // follows traversal order while labels keep four characters, which holds for the
                // first 36^4 = 1,679,616 concepts.
                string sortedLabel = ToBase36(i).PadLeft(4, '0');
                c.SetProperty(new InMemoryPropertyValue("SortingLabel", icd11, sortedLabel));
                i++;
            } 
            icd11.StringHolder.EditingFinished();
        }
    }

    /// <summary>
    /// Case-insensitively finds words that begin with the literal escaped wordBeingEdited, which \b
    /// anchors at a word start. It wraps the typed prefix in the primary markers and the rest of
    /// the word in the secondary markers. For "car", "Cardiac" becomes
    /// start+"Car"+end+secondaryStart+"diac"+secondaryEnd.
    /// </summary>
    public static string HighlightWildcard(string res, string wordBeingEdited, string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd)
    {
        return System.Text.RegularExpressions.Regex.Replace(res, @"\b(" + System.Text.RegularExpressions.Regex.Escape(wordBeingEdited) + @")(\w*)", $"{highlightStart}$1{highlightEnd}{secondaryHighlightStart}$2{secondaryHighlightEnd}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Rebuilds label with markers around the tokens whose NormalizedTokenNo is in
    /// tokensNosToBeHighlighted, using each token's Start and Length as character offsets into
    /// label. When there are no token infos, the label is returned unchanged.
    /// </summary>
    public static string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited, string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, Language lang, string label, IEnumerable<TokenInfoWithLocation> normalizedTokenInfos)
    {
        if (normalizedTokenInfos.Any())
        {
            int lastStart = -1;
            int lastend = 0;
            StringBuilder sb = new(label.Length + // unhighlighted part
                (normalizedTokenInfos.Count() * (highlightEnd.Length + highlightStart.Length)) + // first highlight should not be changed for the wildcard too, but its accomodated for others
                (wordBeingEdited != null ? (highlightEnd.Length + highlightStart.Length + secondaryHighlightEnd.Length + secondaryHighlightStart.Length) : 0)); // wildcard an extra length if token being edited
            bool[] charHighlightMap = new bool[label.Length];
            // Among tokens with the same Start the longest comes first, and the non-ZH branch
            // keeps only that one.
            var orderedTokens = normalizedTokenInfos.OrderBy(t => t.Start).ThenByDescending(t => t.Length);
            
            // Marks characters rather than tokens, so overlapping or adjacent selected tokens
            // merge into one highlighted run. wordBeingEdited is not used in this branch.
            if(lang == Language.ZH)
            {
                foreach (TokenInfoWithLocation nti in orderedTokens.Where(nti => tokensNosToBeHighlighted.Contains(nti.NormalizedTokenNo)))
                {
                    for (int i = nti.Start; i < nti.Start + nti.Length; i++)
                    {
                        charHighlightMap[i] = true;
                    }
                }
                // Opens a marker at the first character of each run. For "ABCD" with characters 1
                // and 2 marked, the result is "A"+start+"BC"+end+"D".
                for (int i = 0; i < charHighlightMap.Length; i++)
                {
                    if (charHighlightMap[i])
                    {
                        if (i == 0 || !charHighlightMap[i - 1])
                        {
                            sb.Append(highlightStart);
                        }
                    }
                    // A run is closed before the first character that is not highlighted, or at
                    // the end of the label when the last character is highlighted.
                    else if (i > 0 && charHighlightMap[i - 1])
                    {
                        sb.Append(highlightEnd);
                    }
                    sb.Append(label[i]);
                    if (i == charHighlightMap.Length - 1 && charHighlightMap[i])
                    {
                        sb.Append(highlightEnd);
                    }
                }
            }
            else
            {
                // For "heart failure" with tokens (0,5) and (6,7), only the second selected and no
                // word being edited, this copies "heart", then the gap " ", then
                // start+"failure"+end.
                foreach (TokenInfoWithLocation nti in orderedTokens)
                {
                    // Skips later tokens that share an already handled start; by the ordering
                    // these are the shorter ones.
                    if (nti.Start != lastStart)
                    {
                        // Text between the previous token's end and this one is copied and only
                        // goes through wildcard matching.
                        if (nti.Start > lastend)
                        {
                            if (wordBeingEdited == null)
                            {
                                sb.Append(label.Substring(lastend, nti.Start - lastend));
                            }
                            else
                            {
                                sb.Append(HighlightWildcard(label.Substring(lastend, nti.Start - lastend), wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd));
                            }
                        }
                        // A selected token gets the primary markers and no wildcard pass.
                        if (tokensNosToBeHighlighted.Contains(nti.NormalizedTokenNo))
                        {
                            sb.Append(highlightStart);
                            sb.Append(label.Substring(nti.Start, nti.Length));
                            sb.Append(highlightEnd);
                        }
                        else
                        {
                            if (wordBeingEdited == null)
                            {
                                sb.Append(label.Substring(nti.Start, nti.Length));
                            }
                            else
                            {
                                sb.Append(HighlightWildcard(label.Substring(nti.Start, nti.Length), wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd));
                            }
                        }

                        lastStart = nti.Start;
                        lastend = nti.Start + nti.Length;
                    }
                }
                // Copies the text after the last token, using HighlightWildcard when a word is
                // being edited.
                if (lastend < label.Length)
                {
                    if (wordBeingEdited == null)
                    {
                        sb.Append(label.Substring(lastend, label.Length - lastend));
                    }
                    else
                    {
                        sb.Append(HighlightWildcard(label.Substring(lastend, label.Length - lastend), wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd));
                    }
                }
            }
            return sb.ToString();
        }
        else
        {
            return label;
        }
    }

    /// <summary>
    /// Yields every non-empty proper subset, largest first, so [a,b,c] gives ab, ac, bc, a, b, c. A
    /// single element yields nothing.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> AllCombinations<T>(this IEnumerable<T> elements)
    {
        var lengthMinusOne = elements.Count() - 1;
        for (int i = lengthMinusOne; i > 0; i--)
            foreach (var combination in Combinations(elements, i))
                yield return combination;
    }

    /// <summary>
    /// Recursively prefixes each element at index i to the (k-1)-subsets of the elements after it,
    /// which keeps input order. k = 0 gives one empty subset, and a k larger than the count gives
    /// none.
    /// </summary>
    public static IEnumerable<IEnumerable<P>> Combinations<P>(IEnumerable<P> elements, int k)
    {
        return
            k == 0 ? new[] { new P[0] } :
            elements.SelectMany((e, i) =>
                Combinations<P>(elements.Skip(i + 1), k - 1).Select(c => new[] { e }.Concat(c)));
    }

    /// <summary>
    /// A null filter passes. Otherwise every entry must resolve. For a linearization it may match a
    /// linearization URI, a versionless linearization URI or a concept of the underlying ontology;
    /// for any other ontology it must be a concept. An empty filter passes.
    /// </summary>
    public static bool IsValidSubtreeFilter(IEnumerable<string>? subtreesFilter, IOntology ont)
    {
        if(subtreesFilter is null)
        {
            return true;
        }
        foreach (string linearizationUri in subtreesFilter)
        {
            //if theinput is linearization uri 
            if (ont is ILinearization lin)
            {
                if (lin.GetLinearizationConceptByLinUri(linearizationUri) != null)
                {
                    continue;
                }
                else if (lin.GetLinearizationConceptByVersionlessLinUri(linearizationUri) != null)
                {
                    continue;
                }
                else if (lin.TheOntology.GetConcept(linearizationUri) != null)
                {
                    continue;
                }
                return false;
            }
            else if (ont.GetConcept(linearizationUri) == null)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Lists each way to split 0..inputSize-1 into n non-empty groups once, regardless of group
    /// order. Partitions whose final group is a single block at the start or end come first, so
    /// inputSize 3 and n 2 give [0][1,2], [2][0,1], then [1][0,2]. The result is empty when n &lt;
    /// 1 or n &gt; inputSize.
    /// </summary>
    public static List<List<List<int>>> GetPartitionsUnordered(int inputSize, int n)
    {
        List<int> input = Enumerable.Range(0, inputSize).ToList();
        List<List<List<int>>> result = new List<List<List<int>>>();
        if (input == null || input.Count < n || n < 1)
        {
            return result;
        }

        bool[] used = new bool[input.Count];

        // Use a set to remove duplicates
        HashSet<string> seen = new HashSet<string>();

        List<bool> resultOrder = new List<bool>();

        PartitionUnorderedHelper(input, n, 0, new List<List<int>>(), used, result, resultOrder, seen);

        // OrderByDescending is stable, so discovery order is kept within each class.
        return resultOrder.Select((isOrdered, idx) => new { isOrdered, idx }).OrderByDescending(x => x.isOrdered).Select(x => result[x.idx]).ToList();
    }

    /// <summary>
    /// For every size, chooses every combination of unused indices as the next group, marks them
    /// used and recurses, and the last group takes all remaining indices. used and current are
    /// shared across calls, so each choice is undone after its recursive call.
    /// </summary>
    private static void PartitionUnorderedHelper(List<int> input, int n, int start, List<List<int>> current, bool[] used, List<List<List<int>>> result,
        List<bool> resultOrder,
        HashSet<string> seen)
    {
        if (n == 1)
        {
            List<int> remaining = new List<int>();
            for (int i = 0; i < input.Count; i++)
            {
                if (!used[i])
                {
                    remaining.Add(input[i]);
                }
            }
            // A candidate is dropped when nothing remains for the final group, since that group
            // would be empty.
            if (remaining.Count > 0)
            {
                //partitions candidate
                List<List<int>> candidate = new List<List<int>>(current);
                candidate.Add(remaining);
                // Sort for duplicate check
                var sortedCandidate = candidate.Select(p => p.OrderBy(x => x).ToList()).OrderBy(p => string.Join(",", p)).ToList();
                // Every ordering of a partition's groups is reached, so a key built from the
                // sorted groups identifies the partition, and only the first ordering found is
                // kept.
                string key = string.Join("|", sortedCandidate.Select(p => string.Join(",", p)));
                if (seen.Add(key))
                {
                    result.Add(candidate.Select(p => new List<int>(p)).ToList());
                    // used marks every index outside the final group, so IsOrdered tells whether
                    // that group forms one block.
                    resultOrder.Add(IsOrdered(used));
                }
            }
            return;
        }

        int lo = 1;
        // The size bound counts all indices, but combinations come only from unused ones, so a
        // size larger than the unused count finds none.
        for (int size = lo; size <= input.Count - (n - 1); size++)
        {
            foreach (List<int> combo in GetCombinations(input.Count, size, used))
            {
                //part candidate
                List<int> part = new List<int>();
                for (int i = 0; i < input.Count; i++)
                {
                    if (combo.Contains(i))
                    {
                        part.Add(input[i]);
                    }
                }
                foreach (int idx in combo)
                {
                    used[idx] = true;
                }
                current.Add(part);
                PartitionUnorderedHelper(input, n - 1, start, current, used, result, resultOrder, seen);
                current.RemoveAt(current.Count - 1);
                foreach (int idx in combo)
                {
                    used[idx] = false;
                }
            }
        }
    }

    /// <summary>
    /// Returns true when used changes value at most once, as in [T,T,F]. [F,T,F] changes twice and
    /// returns false.
    /// </summary>
    private static bool IsOrdered(bool[] used)
    {
        int switches = 0;
        for (int i = 0; i < used.Length - 1; i++)
        {
            if (used[i] != used[i + 1])
            {
                switches++;
            }
            if (switches == 2)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Yields the k-subsets of the unused indices below n in ascending lexicographic order, using a
    /// local backtracking iterator that shares one working list.
    /// </summary>
    private static IEnumerable<List<int>> GetCombinations(int n, int k, bool[] used)
    {
        List<int> combination = new List<int>();

        IEnumerable<List<int>> Backtrack(int start, int left)
        {
            if (left == 0)
            {
                // Yields a copy, because the shared list keeps changing as the backtracking goes
                // on.
                yield return new List<int>(combination);
            }
            else
            {
                for (int i = start; i < n; i++)
                {
                    if (!used[i])
                    {
                        combination.Add(i);
                        foreach (List<int> result in Backtrack(i + 1, left - 1))
                        {
                            yield return result;
                        }
                        combination.RemoveAt(combination.Count - 1);
                    }
                }
            }
        }

        foreach (List<int> result in Backtrack(0, k))
        {
            yield return result;
        }
    }

    /// <summary>
    /// Returns the C(inputSize-1, n-1) ways to cut 0..inputSize-1 into n consecutive non-empty
    /// runs. inputSize 4 and n 2 give [0][1,2,3], [0,1][2,3] and [0,1,2][3].
    /// </summary>
    public static List<List<List<int>>> GetPartitionsConsecutive(int inputSize, int n)
    {
        List<int> input = Enumerable.Range(0, inputSize).ToList();
        List<List<List<int>>> result = new List<List<List<int>>>();
        if (input == null || input.Count < n || n < 1)
        {
            return result;
        }

        GetPartitionsConsecutiveHelper(input, n, 0, new List<List<int>>(), result);

        return result;
    }

    /// <summary>
    /// Picks where the next run ends and recurses on what follows, and with one run left it takes
    /// everything from start. Each run is removed from the shared current list after its call, and
    /// every stored candidate is a copy.
    /// </summary>
    private static void GetPartitionsConsecutiveHelper(List<int> input, int n, int start, List<List<int>> current, List<List<List<int>>> result)
    {
        int length = input.Count;
        if (n == 1)
        {
            List<int> remaining = input.GetRange(start, length - start);
            List<List<int>> candidate = new List<List<int>>(current);
            candidate.Add(remaining);
            result.Add(candidate);
            return;
        }

        // Each remaining partition must have at least 1 element
        for (int i = start + 1; i <= length - n + 1; i++)
        {
            // i stops at length-n+1 so that each of the n-1 later runs gets at least one element.
            List<int> part = input.GetRange(start, i - start);
            current.Add(part);
            GetPartitionsConsecutiveHelper(input, n - 1, i, current, result);
            current.RemoveAt(current.Count - 1);
        }
    }

    /// <summary>
    /// Removes from A, in place, every occurrence of each pattern in B, comparing with ==. Patterns
    /// are handled in B's order. After a removal the scan stays at the same position, so
    /// [x,a,b,a,b,y] with [a,b] becomes [x,y].
    /// </summary>
    public static void RemoveContiguousSubsequences(List<string> A, string[][] B)
    {
        // Iterate over each subsequence in B
        foreach (var subseq in B)
        {
            if (subseq.Length == 0 || subseq.Length > A.Count)
            {
                continue; // Skip empty subsequences or those longer than A
            }

            int i = 0;
            // The bound is recomputed as A shrinks, so the window never reads past the end.
            while (i <= A.Count - subseq.Length)
            {
                bool match = true;

                // Check for a match at the current position
                for (int j = 0; j < subseq.Length; j++)
                {
                    if (A[i + j] != subseq[j])
                    {
                        match = false;
                        break;
                    }
                }

                // If a match was found, remove the subsequence
                if (match)
                {
                    A.RemoveRange(i, subseq.Length);
                }
                else
                {
                    // Otherwise, move to the next potential starting position
                    i++;
                }
            }
        }
    }
}
