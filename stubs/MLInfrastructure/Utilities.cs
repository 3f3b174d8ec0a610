// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): weak event subscriptions.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Event subscriptions that do not keep the handler's object alive: once it is collected, the
    /// subscription ends at the next event.
    /// </summary>
    public static class Utilities
    {
        private static readonly ConditionalWeakTable<INotifyPropertyChanged, List<WeakHandler>> PropertyChangedHandlers =
            new ConditionalWeakTable<INotifyPropertyChanged, List<WeakHandler>>();

        /// <summary>Calls <paramref name="handler"/> on every CollectionChanged of <paramref name="source"/>.</summary>
        public static void AddWeakCollectionChangedHandler(INotifyCollectionChanged source, NotifyCollectionChangedEventHandler handler)
        {
            var weak = new WeakHandler(handler);
            NotifyCollectionChangedEventHandler forward = null;
            forward = (sender, e) =>
            {
                if (!weak.Invoke(sender, e))
                {
                    source.CollectionChanged -= forward;
                }
            };
            source.CollectionChanged += forward;
        }

        /// <summary>Calls <paramref name="handler"/> on every PropertyChanged of <paramref name="source"/>.</summary>
        public static void AddWeakPropertyChangedHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            var weak = new WeakHandler(handler);
            weak.Forward = new PropertyChangedEventHandler((sender, e) =>
            {
                if (!weak.Invoke(sender, e))
                {
                    source.PropertyChanged -= (PropertyChangedEventHandler)weak.Forward;
                }
            });
            PropertyChangedHandlers.GetOrCreateValue(source).Add(weak);
            source.PropertyChanged += (PropertyChangedEventHandler)weak.Forward;
        }

        /// <summary>Ends a subscription made with <see cref="AddWeakPropertyChangedHandler"/>.</summary>
        public static void RemoveWeakPropertyChangedHandler(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            var handlers = PropertyChangedHandlers.GetOrCreateValue(source);
            var weak = handlers.Find(h => h.Is(handler));
            if (weak != null)
            {
                handlers.Remove(weak);
                source.PropertyChanged -= (PropertyChangedEventHandler)weak.Forward;
            }
        }

        private sealed class WeakHandler
        {
            private readonly WeakReference target;
            private readonly MethodInfo method;

            public WeakHandler(Delegate handler)
            {
                target = handler.Target == null ? null : new WeakReference(handler.Target);
                method = handler.Method;
            }

            public Delegate Forward { get; set; }

            public bool Is(Delegate handler)
            {
                return handler.Method == method && ReferenceEquals(handler.Target, target?.Target);
            }

            public bool Invoke(object sender, EventArgs e)
            {
                var instance = target?.Target;
                if (target != null && instance == null)
                {
                    return false;
                }

                method.Invoke(instance, new[] { sender, e });
                return true;
            }
        }
    }
}
