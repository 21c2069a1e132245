using System;
using Melreren;

/// <summary>
/// The native library keeps its registrations and settings between tests: each test starts
/// with none of them.
/// </summary>
public abstract class AgapiTest
{
    protected readonly Agapi agapi = Agapi.Instance;

    protected AgapiTest()
    {
        agapi.UnregisterAllPoses();
        agapi.UnregisterAllTransitions();
        UnityAgapi.Instance.UnregisterAllPaths();
        agapi.SetTracking(true);
    }
}
