/*
 * Checks that ArgumentParser.ParseArgs fills Pathes and the debug and delay-sign flags, and throws
 * on a count of recognised values it rejects.
 */
using System;
using Xunit;

namespace WebLibraryMaker.Tests
{
	public class ArgumentParserTests
	{
		[Fact]
		public void ParsesSwitchesAndCountsRecognisedValues()
		{
			Pathes pathes = new Pathes();
			bool debug, delaySign;
			// TrUe is read as true, so boolean values ignore case.
			ArgumentParser.ParseArgs("/net /x/net /prj /x/Site /name Site /obj obj /out bin /debug TrUe /ds true".Split(' '), pathes, out debug, out delaySign);
			Assert.Equal("/x/net", pathes.DotNetDirectory);
			Assert.Equal("/x/Site", pathes.ProjectDirectory);
			Assert.True(debug);
			Assert.True(delaySign);

			// A bare /d switch sets debug without taking a value.
			ArgumentParser.ParseArgs("/d /net n /prj p /name Site /obj obj /out bin /ds false".Split(' '), pathes, out debug, out delaySign);
			Assert.True(debug);
			Assert.False(delaySign);

			// A value after an unknown key is not counted.
			Exception error = Assert.Throws<Exception>(() => ArgumentParser.ParseArgs("/net n /prj p /name Site /obj obj /x y".Split(' '), pathes, out debug, out delaySign));
			// The values of /net, /prj, /name and /obj give the count of 4.
			Assert.Equal("invalid params count: 4", error.Message);
		}
	}
}
