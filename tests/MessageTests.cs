/*
 * Checks the agent's message texts through StringResources. Some tests format chosen messages with
 * sample arguments and compare the full text. One test uses reflection to format every
 * TaggedStringResource field with plenty of arguments and collects any that fail. It then checks
 * how many of those fields fall below MessageCode 50000 and how many do not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Microsoft.SqlServer.Replication;
using Xunit;

namespace Tests
{
	// The agent's message texts: named ones from the ReplAgentCore resources, numbered ones from
	// replres.txt through the native string loader (libreplspmanaged.so beside snapshot.dll).
	public class MessageTests
	{
		[Fact]
		public void NamedMessagesFormatTheirArguments()
		{
			string distributor = StringResources.resourceManager.GetString("Distributor", CultureInfo.CurrentCulture);

			// The resource text for "Distributor" is itself passed in as an argument.
			Assert.Equal("Connecting to Distributor 'DIST1'", StringResources.ConnectingToServer.FormatResourceString(distributor, "DIST1"));
			Assert.Equal("The value of the QueryTimeout parameter must be an integer from 1 through 10.",
				StringResources.InvalidLUBoundedInt32Parameter.FormatResourceString("QueryTimeout", 1, 10));
			// Nested formatting: PartNumber is filled with 2 first, and that text becomes the
			// argument of the outer message.
			Assert.Equal("Bulk copying the merge contents data for all SQL Server 2005 subscribers (part 2)",
				StringResources.BulkCopyingOutMergeContentsYukonForAll.FormatResourceString(
					String.Format(CultureInfo.CurrentCulture, StringResources.PartNumber, 2)));
		}

		[Fact]
		public void NumberedMessagesFormatTheirArguments()
		{
			Assert.Equal(24012, StringResources.INITSYNC_BCP.MessageCode);
			Assert.Equal("Bulk copied snapshot data for article 'orders' (42 rows).", StringResources.INITSYNC_BCP.FormatResourceString("orders", 42));
			Assert.Equal("A snapshot of 3 article(s) was generated.", StringResources.INITSYNC_SUCCESS.FormatResourceString(3));
		}

		[Fact]
		public void EveryMessageResolvesToAText()
		{
			// Twenty distinct strings, so every placeholder a message uses gets a value.
			object[] arguments = new object[20];
			for (int i = 0; i < arguments.Length; i++)
				arguments[i] = "argument" + i;

			List<string> failures = new List<string>();
			int named = 0, numbered = 0;
			// NonPublic is included, so fields that are not public are checked as well.
			foreach (FieldInfo field in typeof(StringResources).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (field.FieldType != typeof(TaggedStringResource))
					continue;
				try
				{
					string text = ((TaggedStringResource)field.GetValue(null)).FormatResourceString(arguments);
					// Failures are collected instead of asserted one by one, so a single run
					// reports every bad message.
					if (String.IsNullOrEmpty(text) || text.Contains("%"))
						failures.Add(field.Name + ": '" + text + "'");
				}
				catch (Exception e)
				{
					failures.Add(field.Name + ": " + e.GetType().Name + " " + e.Message);
				}
				// The field is counted by MessageCode even when its formatting failed.
				if (((TaggedStringResource)field.GetValue(null)).MessageCode < 50000)
					numbered++;
				else
					named++;
			}
			foreach (string key in new string[] { "Distributor", "Publisher", "Snapshot", "PartNumber" })
			{
				if (String.IsNullOrEmpty(StringResources.resourceManager.GetString(key, CultureInfo.CurrentCulture)))
					failures.Add(key + ": no text");
			}

			Assert.Empty(failures);
			// 211 named and 71 numbered fields; adding or removing a message changes these totals.
			Assert.Equal(211, named);
			Assert.Equal(71, numbered);
		}
	}
}
