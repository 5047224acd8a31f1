/*
 * Checks edge cases of ConfigSettings against tiny hand-written XML files. Each test writes
 * Config.xml at the same path FormTests uses and points ConfigSettings at it. Because that path
 * and the static ConfigFilePath are shared, these tests depend on the assembly-wide switch that
 * turns off parallel runs.
 */
using System;
using System.IO;
using System.Xml;
using PodBot;
using Xunit;

namespace PodBot.Tests
{
	public class ConfigSettingsTests
	{
		/// <summary>
		/// ConfigFilePath is static and outlives the test, so every test sets it again after
		/// writing its own file.
		/// </summary>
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
			// Both values are passed by ref, so a setting missing from the file leaves the
			// caller's value in place.
			ConfigSettings.ReadSettings(ref localpath, ref pubdays);
			Assert.Equal("/tmp/kept", localpath);
			// An empty PubDays element comes back as -1, the value the form treats as no age
			// limit.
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
		public void WritingAFeedThrowsWithoutAFeedsSectionAndFillsAnAddElementForItsKey()
		{
			UseConfig("<RSSBot><LocalPath></LocalPath></RSSBot>");
			// With no RSSFeeds section, WriteSetting throws instead of creating the section.
			Assert.Throws<InvalidOperationException>(() => ConfigSettings.WriteSetting("FeedUrl", "one.test/rss"));

			UseConfig("<RSSBot><RSSFeeds><add key=\"FeedUrl\"/></RSSFeeds></RSSBot>");
			ConfigSettings.WriteSetting("FeedUrl", "one.test/rss");
			XmlDocument saved = new XmlDocument();
			saved.Load(FormTests.ConfigPath);
			// The value ends up in an attribute named after the key on the matching add element.
			Assert.Equal("one.test/rss", ((XmlElement)saved.SelectSingleNode("//add")).GetAttribute("FeedUrl"));
		}
	}
}
