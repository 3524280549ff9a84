/// <summary>
/// Plain data holder that JavaScriptSerializer fills from the update manifest.
/// </summary>
sealed class Release {
	public string version { get; set; }
	public string url { get; set; }
	public string sha256 { get; set; }
	public long size { get; set; }
	public string minimumLauncher { get; set; }
}
