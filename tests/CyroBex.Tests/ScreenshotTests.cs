using CyroBex.Services;

namespace CyroBex.Tests;

public class ScreenshotTests
{
	[Fact]
	public void CaptureGivesPngOfTheDisplay()
	{
		var dataUri = ScreenshotService.CaptureScreenshotBase64();

		Assert.StartsWith("data:image/png;base64,", dataUri);
		var png = Convert.FromBase64String(dataUri["data:image/png;base64,".Length..]);
		Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
	}
}
