/*
 * Checks that SubscriptionService delivers each published message only to handlers of its exact
 * type. Calling Unsubscribe with the same local function stops further delivery.
 */
using System.Collections.Generic;
using Services;

namespace SoftwareUpdater.Tests;

public class SubscriptionServiceTests
{
    private record Ping(int Value) : IMessage;

    private record Pong(int Value) : IMessage;

    [Fact]
    public void Publish_ReachesSubscribersOfItsTypeUntilUnsubscribed()
    {
        var service = new SubscriptionService();
        var pings = new List<int>();
        var pongs = new List<int>();
        void OnPing(Ping ping) => pings.Add(ping.Value);
        service.Subscribe<Ping>(OnPing);
        service.Subscribe<Pong>(pong => pongs.Add(pong.Value));

        service.Publish(new Ping(1));
        service.Unsubscribe<Ping>(OnPing);
        service.Publish(new Ping(2));

        Assert.Equal(new[] { 1 }, pings);
        Assert.Empty(pongs);
    }
}
