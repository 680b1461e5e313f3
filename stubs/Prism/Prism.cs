/*
 * Stand-in for the Prism library the tray app uses, written from the tray's calls only: the event
 * aggregator with its pub/sub events, BindableBase, DelegateCommand and a small container.
 * Subscribers run on the publisher's thread, in the order they subscribed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// One instance of each event type per aggregator, made on first request.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<Delegate> subscribers = new List<Delegate>();

        protected void AddSubscriber(Delegate action)
        {
            lock (subscribers)
            {
                subscribers.Add(action);
            }
        }

        /// <summary>
        /// A copy of the list, so a subscriber may subscribe again while the event is published.
        /// </summary>
        protected Delegate[] GetSubscribers()
        {
            lock (subscribers)
            {
                return subscribers.ToArray();
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public void Subscribe(Action action) => AddSubscriber(action);

        public void Publish()
        {
            foreach (Action action in GetSubscribers())
            {
                action();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action) => AddSubscriber(action);

        public void Publish(TPayload payload)
        {
            foreach (Action<TPayload> action in GetSubscribers())
            {
                action(payload);
            }
        }
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the stored one.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action executeMethod)
        {
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        public void Execute() => executeMethod();

        void ICommand.Execute(object parameter) => Execute();

        bool ICommand.CanExecute(object parameter) => true;
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    /// <summary>
    /// Holds the instances the app registers and hands them back by type.
    /// </summary>
    public class Container : IContainerProvider
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void RegisterInstance<T>(T instance) => instances[typeof(T)] = instance;

        public T Resolve<T>() => (T)instances[typeof(T)];
    }
}
