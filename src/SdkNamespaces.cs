/*
 * Two SDK namespaces that BatteryDiagnostic.cs imports hold nothing that the plug-in uses; an
 * empty namespace does not cross into another assembly, so they are declared where they are used.
 */
namespace Torritix.GalveVex.Common.Interfaces { }
namespace Torritix.GalveVex.Diagnostics.Common.Interfaces { }
