/*
 * Immutable record holding one captured code with its timing measurements; extra details are set
 * once, at construction, through init-only properties.
 */
using System; using System.Collections.Concurrent; using System.Diagnostics; using System.Threading; using System.Threading.Tasks;
namespace pridevio.Services; public sealed record WbScanCapture(string Code,long FinalizedTimestamp,int Length,double ScanDurationMs,double FinalizeGapMs,long WallUnixMs){
 /// <summary>
 /// EndReason and Device default to empty strings rather than null when not set.
 /// </summary>
 public int MaxLagMs{get;init;} public int ModifierResets{get;init;} public string EndReason{get;init;}="" ; public string Device{get;init;}="";}
