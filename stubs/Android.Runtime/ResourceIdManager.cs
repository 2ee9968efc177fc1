// Stand-in for Mono.Android's Android.Runtime.ResourceIdManager (no Android SDK here): the one member that
// 002's generated Resource class calls. On a device it refreshes the resource ids; here there is nothing to refresh.
namespace Android.Runtime;

public static class ResourceIdManager
{
    public static void UpdateIdValues() { }
}
