using System;
using System.Collections;
using Microsoft.SqlServer.Replication;
using Xunit;

namespace Tests
{
	// Rules of the agent's core that command lines, parameters and messages rest on.
	public class CoreTests
	{
		[Fact]
		public void CommandLineTokenizerSplitsQuotedAndBracketedArguments()
		{
			ArrayList tokens = CommandLineTokenizer.ParseCommandLine("snapshot.exe -Publisher \"my server\" -Publication [pub]]x] -Output \"a\"\"b\"");

			Assert.Equal(new object[] { "snapshot.exe", "-Publisher", "my server", "-Publication", "pub]x", "-Output", "a\"b" }, tokens.ToArray());
		}

		[Theory]
		[InlineData("-Publisher my\"server")]
		[InlineData("-Publisher \"unterminated")]
		[InlineData("-Publisher \"a\"b")]
		public void CommandLineTokenizerRefusesBadSyntax(string commandLine)
		{
			Assert.Throws<InvalidCommandSyntaxException>(() => CommandLineTokenizer.ParseCommandLine(commandLine));
		}

		[Fact]
		public void ParametersCheckTheirValues()
		{
			SwitchableMutex mutex = new SwitchableMutex(false);

			Assert.Throws<ParameterValueOutOfRangeException>(() => new NonNegativeInt32Parameter(mutex, "QueryTimeout").SetFromString("-1"));
			Assert.Throws<InvalidParameterValueException>(() => new NonNegativeInt32Parameter(mutex, "QueryTimeout").SetFromString("ten"));
			Assert.Throws<ParameterValueOutOfRangeException>(() => new PositiveInt32Parameter(mutex, "BcpBatchSize").SetFromString("0"));
			Assert.Throws<ParameterValueOutOfRangeException>(() => new LUBoundedInt32Parameter(mutex, "HistoryVerboseLevel", 0, 3).SetFromString("4"));
			Assert.Throws<InvalidParameterValueException>(() => new RowDelimiterParameter(mutex).SetFromString("a b"));
			Assert.Throws<ParameterValueOutOfRangeException>(() => new ServerNameParameter(mutex, "Publisher").SetFromString(new string('s', 129)));
			Assert.Throws<InvalidParameterValueException>(() => new BooleanParameterWithArgument("UsePerArticleContentsView", mutex).SetFromString("2"));

			BooleanParameterWithArgument flag = new BooleanParameterWithArgument("UsePerArticleContentsView", mutex);
			flag.SetFromString("1");
			Assert.True(flag);
		}

		[Fact]
		public void EncryptedPasswordsAreUnpacked()
		{
			SwitchableMutex mutex = new SwitchableMutex(false);
			PackableParameter password = new PackableParameter(mutex);

			password.SetFromEncryptedString(StringPacker.PackString("pa$$wörd"));
			Assert.Equal("pa$$wörd", password.GetUnpackedString());

			string packedTwice = StringPacker.PackStringV2("secret");
			Assert.Equal("secret", StringPacker.UnpackString(packedTwice));
			Assert.Equal("secret", StringPacker.UnpackString(StringPacker.PackString("secret")));

			password.SetFromEncryptedString("secret");
			Assert.Throws<FormatException>(() => password.GetUnpackedString());
			Assert.Throws<InvalidParameterValueException>(() => password.SetFromEncryptedString(new string('1', 526)));
		}

		[Theory]
		[InlineData("Copying %1 to %2.", "Copying {0} to {1}.")]
		[InlineData("%1!s! has %2!d! rows, hr 0x%3!x!", "{0} has {1} rows, hr 0x{2:x}")]
		[InlineData("100%% {done}%n", "100% {{done}}\n")]
		[InlineData("argument %12 then%0 never shown", "argument {11} then")]
		public void FormatMessageTextsBecomeNetFormatStrings(string native, string expected)
		{
			Assert.Equal(expected.Replace("\n", Environment.NewLine), NativeResourceStringLoader.ConvertToCLRFormatString(native));
		}

		[Theory]
		[InlineData("%100 is too far", "Argument place holders can only be a value from 1 - 99.")]
		[InlineData("ends with %", "Invalid format string syntax.")]
		[InlineData("%1!s never closed", "Invalid format string syntax.")]
		[InlineData("%q is unknown", "Invalid format string syntax.")]
		public void BadFormatMessageTextsAreRefused(string native, string error)
		{
			Assert.Equal(error, Assert.Throws<ApplicationException>(() => NativeResourceStringLoader.ConvertToCLRFormatString(native)).Message);
		}
	}
}
