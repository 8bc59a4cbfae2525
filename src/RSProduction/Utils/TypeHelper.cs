using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using Microsoft.CSharp.RuntimeBinder;

namespace ALNEVIO.RSProduction.Utils
{
    /// <summary>
    /// Reads and writes members by name, on plain objects through reflection and on dynamic
    /// objects (the model's proxy items) through the dynamic binder.
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>
        /// Sites are cached by member name only. One site serves every receiver type, because a
        /// call site adds a binding rule for each new type it meets.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> getSites = new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();
        private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object, object>>> setSites = new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object, object>>>();

        public static object GetProperty(this object item, string name)
        {
            if (item is IDynamicMetaObjectProvider)
            {
                // A member the dynamic object lacks throws RuntimeBinderException, whereas the
                // reflection branch returns null.
                var site = getSites.GetOrAdd(name, n => CallSite<Func<CallSite, object, object>>.Create(
                    Binder.GetMember(CSharpBinderFlags.None, n, typeof(TypeHelper), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) })));
                return site.Target(site, item);
            }
            // An unknown name gives null. A null item throws before either branch.
            return item.GetType().GetProperty(name)?.GetValue(item);
        }

        public static T GetProperty<T>(this object item, string name)
        {
            // A value of another type gives default(T), with no conversion. For example, a boxed
            // int read as long gives 0.
            return GetProperty(item, name) is T value ? value : default(T);
        }

        public static void SetProperty(this object item, string name, object value)
        {
            if (item is IDynamicMetaObjectProvider)
                SetDynamic(item, name, value);
            else
                item.GetType().GetProperty(name).SetValue(item, value);
        }

        /// <summary>
        /// Writes a backing field. On a proxy item a name with a leading underscore writes the
        /// value without recording a change.
        /// </summary>
        public static void SetField(this object item, string name, object value)
        {
            if (item is IDynamicMetaObjectProvider)
                SetDynamic(item, name, value);
            else
                item.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(item, value);
        }

        /// <summary>
        /// Keeps the letters, digits and underscores of a caption, so it can be used as a member name.
        /// </summary>
        public static string RemoveIllegalChars(this string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                // char.IsLetterOrDigit accepts any Unicode letter, so "Größe 1" becomes "Größe1".
                // The result may start with a digit or be empty.
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool PropertyExist(object item, string name)
        {
            return PropertyExists(item, name);
        }

        public static bool PropertyExists(object item, string name)
        {
            if (item == null)
                return false;
            // Dynamic members count only when GetDynamicMemberNames reports them. Otherwise the
            // declared properties of the object's type decide.
            if (item is IDynamicMetaObjectProvider provider && provider.GetMetaObject(Expression.Constant(item)).GetDynamicMemberNames().Contains(name))
                return true;
            return item.GetType().GetProperty(name) != null;
        }

        private static void SetDynamic(object item, string name, object value)
        {
            // Setters get their own cache because their delegate also takes the value.
            var site = setSites.GetOrAdd(name, n => CallSite<Func<CallSite, object, object, object>>.Create(
                Binder.SetMember(CSharpBinderFlags.None, n, typeof(TypeHelper), new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                })));
            site.Target(site, item, value);
        }
    }
}
