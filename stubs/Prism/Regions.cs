// Stand-in for Prism (Prism.Regions): navigation between the views of a region.
using System;
using System.Collections;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Regions
{
    /// <summary>Navigates the regions of the application.</summary>
    public interface IRegionManager
    {
        /// <summary>Navigates <paramref name="regionName"/> to the view named <paramref name="source"/>.</summary>
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    /// <summary>A view model told when its view is navigated to.</summary>
    public interface INavigationAware
    {
        /// <summary>Called with the navigation parameters when the view is navigated to.</summary>
        void OnNavigatedTo(NavigationContext navigationContext);
    }

    /// <summary>
    /// Navigates a region to the view registered under the requested name: the view is resolved
    /// from the container and its data context is told through <see cref="INavigationAware"/>.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        private readonly IContainerProvider container;

        /// <summary>Creates a region manager that resolves views from <paramref name="container"/>.</summary>
        public RegionManager(IContainerProvider container)
        {
            this.container = container;
        }

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            try
            {
                var view = container.Resolve(typeof(object), source);
                // The view's data context is read by name, so this stand-in needs no WPF type.
                var dataContext = view.GetType().GetProperty("DataContext")?.GetValue(view);
                (dataContext as INavigationAware)?.OnNavigatedTo(new NavigationContext(navigationParameters));
                navigationCallback?.Invoke(new NavigationResult());
            }
            catch (Exception exception)
            {
                navigationCallback?.Invoke(new NavigationResult(exception));
            }
        }
    }

    /// <summary>Named values handed to the view navigated to.</summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        /// <summary>The value stored under <paramref name="key"/>, or null.</summary>
        public object this[string key]
        {
            get
            {
                foreach (var entry in entries)
                {
                    if (entry.Key == key)
                    {
                        return entry.Value;
                    }
                }

                return null;
            }
        }

        /// <summary>Adds a value.</summary>
        public void Add(string key, object value)
        {
            entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>What the view navigated to receives.</summary>
    public class NavigationContext
    {
        /// <summary>Creates a context with the given parameters.</summary>
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters ?? new NavigationParameters();
        }

        /// <summary>The navigation parameters.</summary>
        public NavigationParameters Parameters { get; }
    }

    /// <summary>The outcome of a navigation request.</summary>
    public class NavigationResult
    {
        /// <summary>Creates a result; <paramref name="error"/> is null on success.</summary>
        public NavigationResult(Exception error = null)
        {
            Error = error;
        }

        /// <summary>Why the navigation failed, or null.</summary>
        public Exception Error { get; }
    }
}
