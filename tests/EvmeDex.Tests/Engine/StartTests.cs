using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	public class StartTests
	{
		[Fact]
		public void StartsInterviewForLoadedTemplate()
		{
			var host = new EngineHost("Demo", loadAnswers: e => e.LoadAnswerValue("Client Name", new TextValue("Ann")));
			Assert.Empty(host.Errors);
			Assert.Equal("Client", host.Current.Title);
			Assert.Equal("Ann", host.Item("Client Name").StringAnswer);
			Assert.True(host.Go(host.Interview.GotoNext).ok);
			Assert.Equal("Children", host.Current.Title);
		}
	}
}
