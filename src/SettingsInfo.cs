/*
 * Holds one feed URL read from the settings file's RSSFeeds section.
 */
using System.Windows.Forms;
namespace PodBot
{
	public class SettingsInfo
	{
		public string FeedUrl;

		public SettingsInfo(string url)
		{
			FeedUrl = url;
		}
	}
}
