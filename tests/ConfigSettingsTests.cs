using System;
using System.IO;
using PodBot;
using Xunit;

namespace PodBot.Tests
{
	public class ConfigSettingsTests
	{
		static void UseConfig(string xml)
		{
			File.WriteAllText(FormTests.ConfigPath, xml);
			ConfigSettings.ConfigFilePath = FormTests.ConfigPath;
		}

		[Fact]
		public void EmptyPubDaysReadsAsNoLimitAndMissingLocalPathKeepsTheCallersValue()
		{
			UseConfig("<RSSBot><PubDays></PubDays></RSSBot>");
			string localpath = "/tmp/kept";
			int pubdays = 5;
			ConfigSettings.ReadSettings(ref localpath, ref pubdays);
			Assert.Equal("/tmp/kept", localpath);
			Assert.Equal(-1, pubdays);
		}

		[Fact]
		public void RemovingAnUnknownFeedLeavesTheFileAsItWas()
		{
			UseConfig("<RSSBot><RSSFeeds><FeedUrl>one.test/rss</FeedUrl><FeedUrl>two.test/rss</FeedUrl></RSSFeeds></RSSBot>");
			string before = File.ReadAllText(FormTests.ConfigPath);
			ConfigSettings.RemoveSetting("three.test/rss");
			Assert.Equal(before, File.ReadAllText(FormTests.ConfigPath));
		}

		[Fact]
		public void WritingAFeedWithoutAFeedsSectionThrows()
		{
			UseConfig("<RSSBot><LocalPath></LocalPath></RSSBot>");
			Assert.Throws<InvalidOperationException>(() => ConfigSettings.WriteSetting("FeedUrl", "one.test/rss"));
		}
	}
}
