/*
 * Checks the duplex status service end to end. The test class registers itself as the callback
 * object, and each callback turns its event into a short string queued in a blocking collection.
 * The test then reads those strings back in order, with a timeout.
 */
using System.Collections.Concurrent;
using System.ServiceModel;
using MzapService.APIServiceDuplex;
using MzapService.Models;
using Xunit;

namespace MzapService.Tests
{
    /// <summary>
    /// Callbacks run on their own threads rather than the captured synchronization context, so they
    /// can fill the queue while the test thread waits in next.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class StatusTests : IStatusCallback
    {
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();

        void IStatusCallback.OnTrackChangedEvent(Player player)
        {
            events.Add($"track {player.Name} {player.CurrentTrack.Title}");
        }

        void IStatusCallback.OnPlayerStateChangedEvent(Player player)
        {
            events.Add($"state {player.Name}");
        }

        private string next()
        {
            string text;
            // Waits up to 5000 ms; if nothing arrives, text stays null, which the last assertion
            // relies on.
            events.TryTake(out text, 5000);
            return text;
        }

        [Fact]
        public void TellsConnectedClientsOfTrackAndStateChanges()
        {
            string id = Service.NewPlayer("a.wav");
            IStatus status = new DuplexChannelFactory<IStatus>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                Settings.getInstance().StatusAddress).CreateChannel();
            Assert.True(status.Connect());
            Assert.True(status.IsAlive());
            Assert.False(string.IsNullOrEmpty(status.GetSessionID()));

            Assert.True(Service.Ok($"PlayerPlay?playerId={id}"));
            Assert.Equal("track Test a", next());
            Assert.Equal("state Test", next());
            Assert.True(Service.Ok($"PlayerPause?playerId={id}"));
            Assert.Equal("state Test", next());

            // Once disconnected, a further play must produce no callback within the five-second
            // wait.
            Assert.True(status.DisConnect());
            Assert.True(Service.Ok($"PlayerPlay?playerId={id}"));
            Assert.Null(next());
            ((ICommunicationObject)status).Abort();
        }
    }
}
