/*
 * A process-wide publish/subscribe hub. Publish writes event args into an unbounded channel, and a
 * background loop started by StartProcessing drains it. For each message the loop first passes it
 * to StateStore.GetInstance.Updating, then calls the combined delegate registered under the
 * message's TypeName with (this, message). Subscribe and Unsubscribe run on callers' threads while
 * the loop reads on its own, so both sides lock the dictionary. StopProcessing relies on
 * StartProcessing having created the token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    public sealed class PubSub
    {
        private static readonly object _instanceLock = new object();
        private static PubSub _instance = null!;
        private readonly RenbeRel.Services.Logging.ILogService _logService = Services.Logging.LogService.GetInstance;

        public static PubSub GetInstance
        {
            get
            {
                // Double-checked creation: the outer check skips the lock once an instance exists,
                // and the inner check stops two racing threads from each creating one.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PubSub();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Replaced on every StartProcessing call; the running loop keeps the token it was given at
        /// start.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource = null!;

        private readonly ChannelWriter<BasePubSubEventArgs> _publishQueueWriter;
        private readonly ChannelReader<BasePubSubEventArgs> _publishQueueReader;

        private readonly Dictionary<string, Delegate?> _subscriptions;

        private PubSub()
        {
            var channel = Channel.CreateUnbounded<BasePubSubEventArgs>();
            _publishQueueWriter = channel.Writer;
            _publishQueueReader = channel.Reader;
            _subscriptions = new Dictionary<string, Delegate?>();
        }


        public void StartProcessing()
        {
            _cancelTokenSource = new CancellationTokenSource();
            _ = Task.Run(() => ProcessMessages(_publishQueueReader, _cancelTokenSource.Token));
        }

        public void StopProcessing()
        {
            _cancelTokenSource.Cancel();
            _cancelTokenSource.Dispose();
        }

        public bool Publish(BasePubSubEventArgs e)
        {
            return _publishQueueWriter.TryWrite(e);
        }
        
        private async Task ProcessMessages(ChannelReader<BasePubSubEventArgs> reader, CancellationToken token)
        {
            try
            {
                // If the token is cancelled while waiting, this throws OperationCanceledException,
                // which is caught and logged below.
                while (await reader.WaitToReadAsync(token))
                {
                    // Catches a cancellation that arrives after data became available but before
                    // it is read.
                    if (token.IsCancellationRequested)
                    {
                        _logService.LogInfo($"Process Messages Canceled", nameof(ProcessMessages));
                        return;
                    }

                    while (reader.TryRead(out var message))
                    {
                        Delegate? handler;
                        bool found;
                        // Only the lookup is locked; the handler runs after the lock is released,
                        // so a slow handler does not block Subscribe or Unsubscribe on other
                        // threads.
                        lock (_subscriptions)
                        {
                            found = _subscriptions.TryGetValue(message.TypeName, out handler);
                        }

                        // The state store is updated for every message, even one with no
                        // subscriber.
                        StateStore.GetInstance.Updating(message);

                        if (!found) continue;
                        if (handler is null)
                            continue;

                        try
                        {
                            // A combined delegate calls its handlers in subscription order; one
                            // that throws skips the rest for this message, but the loop goes on.
                            handler.DynamicInvoke(this, message);
                        }
                        catch (Exception e)
                        {
                            _logService.LogError($"ProcessMessages Invoke Exception {e.Message}", nameof(ProcessMessages));
                        }
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                _logService.LogInfo($"ProcessMessages CanceledException {oce.Message}", nameof(ProcessMessages));
            }
        }

        /// <summary>
        /// The key is the short type name, matching PubSubEventArgs&lt;T&gt;.TypeName, so
        /// Subscribe(typeof(Foo), h) receives PubSubEventArgs&lt;Foo&gt;. Subscribing the same
        /// handler twice makes it run twice per message.
        /// </summary>
        public void Subscribe(Type model, Delegate handler)
        {
            lock (_subscriptions)
            {
                // Get current known subscriptions
                var type = model.Name;
                _subscriptions.TryGetValue(type, out var currentSubscriptions);

                // Add to list of subscriptions
                _subscriptions[type] = Delegate.Combine(currentSubscriptions, handler);
            }
        }
        
        /// <summary>
        /// The topic must equal the type Name used in Subscribe. Delegate.Remove drops the last
        /// matching occurrence, and the key is removed once no handlers remain.
        /// </summary>
        public void Unsubscribe(string topic, Delegate handler)
        {
            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(topic, out var subscription))
                {
                    subscription = Delegate.Remove(subscription, handler);

                    if (subscription != null)
                    {
                        _subscriptions[topic] = subscription;
                    }
                    else
                    {
                        _subscriptions.Remove(topic);
                    }
                }
            }
        }

        /// <summary>
        /// TypeName is the routing key used to find subscribers for a message.
        /// </summary>
        public abstract class BasePubSubEventArgs : EventArgs
        {
            public abstract string TypeName { get; }
        }

        public class PubSubEventArgs<T> : BasePubSubEventArgs
        {
            public T State { get; set; }
            public string Action { get; set; }

            public PubSubEventArgs(T state, string action = "")
            {
                State = state;
                Action = action;
            }

            // We are currently storing any updates with the Type of the state
            public override string TypeName => typeof(T).Name;
        }

    }
}
