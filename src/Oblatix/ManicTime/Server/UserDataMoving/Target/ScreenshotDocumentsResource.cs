namespace Oblatix.ManicTime.Server.UserDataMoving.Target {
  /// <summary>
  /// Identifies one screenshot by owner, environment, time and sequence.
  /// </summary>
  public class ScreenshotDocumentsResource {
    public string OpenIdConnectUserId { get; set; }
    public string EnvironmentId { get; set; }
    public DateTimeOffset ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    /// <summary>
    /// In the initializer the left name is the property and the right name is this parameter.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string OpenIdConnectUserId, string environmentId,
        DateTimeOffset screenshotTime, long sequence) {
      return new() {
          OpenIdConnectUserId = OpenIdConnectUserId,
          EnvironmentId = environmentId,
          ScreenshotTime = screenshotTime,
          Sequence = sequence
      };
    }
  }
}
