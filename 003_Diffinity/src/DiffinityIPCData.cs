/*
 * Fixed-layout request block holding a process id, a request count and 128 × 1024 = 131,072
 * request bytes inline.
 */
namespace Diffinity {
  public unsafe struct DiffinityIPCData {
    public const int MaxRequests = 128;
    public const int MaxBytesPerRequest = 1024;

    public int MainTabsProcessId;
    public int NumRequests;
    public fixed byte RequestData[MaxRequests * MaxBytesPerRequest];
  }
}
