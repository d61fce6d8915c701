/*
 * Combines index info with linearization support and adds two settable number fields.
 */
namespace RENLAREL.NewIndex
{
    public interface IVirtualIndex : IIndexInfo, ILinearizationSupportingIndexInfo
    {
        SharedGenericIndexInfoNumber StemEnityIndeexInfoNo { get; set; }
        int PcEntitiesListOfIndexInfosNo { get; set; }
    }

}
