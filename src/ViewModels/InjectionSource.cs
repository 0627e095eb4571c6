using System;
using System.Windows.Markup;

namespace ApplicationOptimization.ViewModels
{
    /// <summary>
    /// Allows injection of views/view-models obtained from the service provider in a
    /// resource dictionary directly into XAML - for example as a resource on a window.
    /// </summary>
    public class InjectionSource : MarkupExtension
    {
        /// <summary>
        /// The delegate that resolves values.
        /// </summary>
        public static Func<Type, object> Resolver
        {
            get;
            set;
        }
        /// <summary>
        /// Passed unchanged to Resolver, including when it is null.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Resolver is static and shared by every instance. If it has not been assigned before XAML
        /// loads, this returns null.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
            => Resolver?.Invoke(Type);
    }
}
