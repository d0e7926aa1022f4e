/*
 * Declares a cancellable collector that returns battery readings as CommodityDataCommonFormat
 * records.
 */
namespace Torritix.GalveVex.Plugins
{
    using Torritix.GalveVex.Common;

    public interface IBatteryDataRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
