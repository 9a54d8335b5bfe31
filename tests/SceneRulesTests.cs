/*
 * Checks the scene rules with no program running: SceneManifest.Parse, SceneBarrier's counting of
 * ready answers, and WorldTopology's placement of screens. Scene builds one scene with a main PNG
 * asset whose activation time, size and extra fields can vary. Manifest wraps scenes with the
 * fixed ServerTime and an interval. Each refused manifest differs from an accepted one in a single
 * respect.
 */
using System.Text;

namespace evveZo.Desktop.Tests;

public class SceneRulesTests
{
    private const long ServerTime = 1_800_000_000_000;
    private static readonly string Id = new('a', 64);
    private static readonly string Image = new('b', 64);

    private static string Scene(string id, long activateAt, int width = 1920, int height = 1080, string extra = "") =>
        $$"""{"id":"{{id}}","createdAt":{{ServerTime - 1000}},"activateAt":{{activateAt}},"style":"winter","assets":[{"role":"main","sha256":"{{Image}}","bytes":2048,"mime":"image/png","width":{{width}},"height":{{height}}}]{{extra}}}""";

    private static byte[] Manifest(params string[] scenes) =>
        Encoding.UTF8.GetBytes($$"""{"version":1,"serverTime":{{ServerTime}},"intervalMs":1800000,"scenes":[{{string.Join(",", scenes)}}]}""");

    [Fact]
    public void LiveManifestShiftsSceneTimesToTheReceiveClockAndKeepsThemWhenPersisted()
    {
        // Parsed with a receive clock 500 ms after ServerTime, so a scene due 60_000 ms after
        // server time becomes ServerTime + 60_500.
        var live = SceneManifest.Parse(Manifest(Scene(Id, ServerTime + 60_000)), ServerTime + 500);
        Assert.Equal(ServerTime + 500, live.ServerTime);
        Assert.Equal(ServerTime + 60_500, live.Scenes[0].ActivateAt);
        Assert.Equal(Image + ".png", live.Scenes[0].Image.FileName);
        // Persisted parsing ignores the clock argument of 0 and keeps the already shifted times.
        var persisted = SceneManifest.Parse(live.Serialize(), 0, persisted: true);
        Assert.Equal(ServerTime + 60_500, persisted.Scenes[0].ActivateAt);
        Assert.Equal(ServerTime + 500, persisted.ServerTime);
    }

    [Fact]
    public void ManifestRefusesWhatItsLimitsRule()
    {
        string Other(char c) => new(c, 64);
        // The refused cases are: four scenes, a repeated id, activation 1_800_001 ms after
        // ServerTime, activation 2000 ms before it, a 1920x1200 and a 1024x576 image, an unknown
        // field, and an id with an upper-case letter.
        foreach (var manifest in new[]
        {
            Manifest(Scene(Id, ServerTime), Scene(Other('c'), ServerTime), Scene(Other('d'), ServerTime), Scene(Other('e'), ServerTime)),
            Manifest(Scene(Id, ServerTime), Scene(Id, ServerTime)),
            Manifest(Scene(Id, ServerTime + 1_800_001)),
            Manifest(Scene(Id, ServerTime - 2000)),
            Manifest(Scene(Id, ServerTime, 1920, 1200)),
            Manifest(Scene(Id, ServerTime, 1024, 576)),
            Manifest(Scene(Id, ServerTime, extra: ",\"x\":1")),
            Manifest(Scene("A" + Id.Substring(1), ServerTime)),
        })
            Assert.Throws<InvalidDataException>(() => SceneManifest.Parse(manifest, ServerTime));
        // 16385 bytes, one more than 16 KiB, are refused.
        Assert.Throws<InvalidDataException>(() => SceneManifest.Parse(new byte[16385], ServerTime));
    }

    [Fact]
    public void BarrierTakesOneAnswerPerWindowForItsRevisionAndScene()
    {
        // The barrier waits for windows one and two, revision r1 and scene winter; answers for
        // another revision, scene or window return false.
        var barrier = new SceneBarrier(["one", "two"], "r1", "winter");
        Assert.False(barrier.Accept("one", "r0", "winter", true));
        Assert.False(barrier.Accept("one", "r1", "dawn", true));
        Assert.False(barrier.Accept("three", "r1", "winter", true));
        Assert.True(barrier.Accept("one", "r1", "winter", true));
        // A second answer from a window that already answered is not taken again.
        Assert.False(barrier.Accept("one", "r1", "winter", true));
        Assert.False(barrier.Complete);
        Assert.True(barrier.Accept("two", "r1", "winter", true));
        Assert.True(barrier.Complete);

        var refused = new SceneBarrier(["one", "two"], "r2", "winter");
        // A refusal is accepted and marks the barrier Failed, after which no further answer is
        // taken.
        Assert.True(refused.Accept("one", "r2", "winter", false));
        Assert.True(refused.Failed);
        Assert.False(refused.Accept("two", "r2", "winter", true));
    }

    [Fact]
    public void TopologyPlacesEveryScreenRelativeToThePrimary()
    {
        // Left screen at -1280 and primary at 0, with the right one ending at 1920 + 2560 = 4480,
        // give a panorama 5760 wide; the tallest bottom, 1440, sets its height.
        var topology = WorldTopology.Create(new Rectangle(0, 0, 1920, 1080),
            [new Rectangle(-1280, 100, 1280, 1024), new Rectangle(0, 0, 1920, 1080), new Rectangle(1920, 0, 2560, 1440)]);
        Assert.Equal(new WorldRect(-1280, 0, 5760, 1440), topology.panoramaBounds);
        Assert.Equal([new WorldRect(-1280, 100, 1280, 1024), new WorldRect(0, 0, 1920, 1080), new WorldRect(1920, 0, 2560, 1440)], topology.monitorRects);
        // A primary at (100, 50) becomes the origin, so its own rectangle moves to (0, 0).
        var shifted = WorldTopology.Create(new Rectangle(100, 50, 800, 600), [new Rectangle(100, 50, 800, 600)]);
        Assert.Equal(new WorldRect(0, 0, 800, 600), shifted.panoramaBounds);
    }
}
