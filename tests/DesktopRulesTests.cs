/*
 * Checks with worked values the rules behind the wheel hook, the audit limits and atomic file
 * writing; the file checks run in a temporary folder.
 */
namespace evveZo.Desktop.Tests;

public class DesktopRulesTests
{
    [Fact]
    public void WheelPolicyTakesFreshWholeNotchesOutsideOwnSurfaces()
    {
        // With 1000 and 1500 the pair counts as fresh; 1501, or a second value below the first,
        // does not.
        Assert.True(DesktopWheelPolicy.Fresh(1000, 1500));
        Assert.False(DesktopWheelPolicy.Fresh(1000, 1501));
        Assert.False(DesktopWheelPolicy.Fresh(1000, 999));

        // 120 is one notch and -240 two down, 30 still gives one, 1200 is held at three and 0
        // gives none; with the second argument true the result is 0.
        Assert.Equal(1, DesktopWheelPolicy.Notches(120, false));
        Assert.Equal(-2, DesktopWheelPolicy.Notches(-240, false));
        Assert.Equal(1, DesktopWheelPolicy.Notches(30, false));
        Assert.Equal(3, DesktopWheelPolicy.Notches(1200, false));
        Assert.Equal(0, DesktopWheelPolicy.Notches(0, false));
        Assert.Equal(0, DesktopWheelPolicy.Notches(120, true));

        // One 1920 by 1040 working area and an own surface from x 858 to 1062 and y 8 to 66:
        // (100,500) is allowed, (900,20) lies on the own surface and (100,1060) lies below the
        // area.
        Rectangle[] areas = [new(0, 0, 1920, 1040)];
        Rectangle[] own = [new(858, 8, 204, 58)];
        Assert.True(DesktopWheelPolicy.PointAllowed(new Point(100, 500), areas, own));
        Assert.False(DesktopWheelPolicy.PointAllowed(new Point(900, 20), areas, own));
        Assert.False(DesktopWheelPolicy.PointAllowed(new Point(100, 1060), areas, own));
    }

    [Fact]
    public void AuditStopsAtItsTimeAndRecordLimitsAndRunsOneSequenceAtATime()
    {
        // From a start of 1000: 1000 itself is active, 999 lies before it, 91,000 is 90,000 later
        // and already over, and 2048 records stop it even at 2000.
        Assert.True(DesktopAuditLimits.Active(1000, 1000, 0));
        Assert.False(DesktopAuditLimits.Active(1000, 999, 0));
        Assert.False(DesktopAuditLimits.Active(1000, 91_000, 0));
        Assert.False(DesktopAuditLimits.Active(1000, 2000, 2048));
        // Starting is allowed with 0 and false, and refused with the flag true or a count of 8.
        Assert.True(DesktopAuditLimits.CanStartSequence(0, false));
        Assert.False(DesktopAuditLimits.CanStartSequence(0, true));
        Assert.False(DesktopAuditLimits.CanStartSequence(8, false));
    }

    [Fact]
    public void AtomicFilesReplaceWholeAndLeaveNoTemporary()
    {
        using var folder = new TestFolder();
        var target = folder.File("asset.html");
        // A new target receives the stream's bytes.
        AtomicFiles.EnsureAsset(target, new MemoryStream([1, 2, 3]));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        // Unchanged bytes are not written again, so the file keeps its old time.
        var old = DateTime.UtcNow.AddMinutes(-5);
        File.SetLastWriteTimeUtc(target, old);
        AtomicFiles.EnsureAsset(target, new MemoryStream([1, 2, 3]));
        Assert.True((File.GetLastWriteTimeUtc(target) - old).Duration() < TimeSpan.FromSeconds(2));
        // Changed bytes replace the file.
        AtomicFiles.EnsureAsset(target, new MemoryStream([4]));
        Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(target));

        // A writer that throws leaves the old content and no extra file in the folder.
        Assert.Throws<IOException>(() => AtomicFiles.Write(target, stream => throw new IOException("halfway")));
        Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(target));
        Assert.Equal([target], Directory.GetFiles(folder.Path));
    }
}
