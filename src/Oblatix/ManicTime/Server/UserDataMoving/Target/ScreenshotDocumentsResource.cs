/*
 * Identifies one screenshot by user, environment, capture time and sequence number. Create fills
 * all four properties in a single call, so callers need no object initializer.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target {
  public class ScreenshotDocumentsResource {
    public string OpenIdConnectUserId { get; set; }
    public string EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId,
        DateTimeOffset screenshotTime, long sequence) {
      return new() {
          OpenIdConnectUserId = openIdConnectUserId,
          EnvironmentId = environmentId,
          ScreenshotTime = screenshotTime,
          Sequence = sequence
      };
    }
  }
}
