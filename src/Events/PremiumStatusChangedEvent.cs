/*
 * A Prism pub/sub event that carries a bool payload through the event aggregator.
 */
using Prism.Events;
using ObriDex.Helper;

namespace ObriDex.Events
{
	public class PremiumStatusChangedEvent : PubSubEvent<bool>
	{
	}

}
