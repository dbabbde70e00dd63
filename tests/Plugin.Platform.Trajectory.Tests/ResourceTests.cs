/*
 * Checks that the trajectory resource resolver and the provider, both built on one store, agree on
 * which trajectories exist and how they are named.
 */
using Plugin.Platform.Trajectory.Services;
using SDM.Core.Resources;

namespace Plugin.Platform.Trajectory.Tests;

public class ResourceTests
{
    [Fact]
    public void ResolverAndProviderServeTheStoredTrajectories()
    {
        var weld = Harness.Bound("Weld");
        // The second entry, named NoId, must appear in neither list, as the single-item assertions
        // below show.
        var store = Harness.Store(weld, new SDM.Motion.Trajectory.Trajectory { Name = "NoId", TrajId = Guid.Empty });
        var resolver = new TrajectoryResourceResolver(store);
        var provider = new TrajectoryResourceProvider(store);

        Assert.Equal(new[] { "Weld" }, resolver.Rows().Select(row => row.Path));
        // Lookup ignores case, and an unknown name throws instead of returning null.
        Assert.Same(weld, resolver.Resolve("WELD"));
        Assert.Throws<InvalidOperationException>(() => resolver.Resolve("Missing"));

        var reference = Assert.Single(provider.List(ResourceKind.Trajectory, null));
        Assert.Equal("Weld", provider.GetDisplayName(reference));
        var missing = ResourceRef.Trajectory(Guid.NewGuid());
        Assert.False(provider.Exists(missing));
        // An unknown reference displays as its own string form.
        Assert.Equal(missing.ToString(), provider.GetDisplayName(missing));
    }
}
