// The stand-in engine keeps one scene per process, so the tests run one at a time.
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spectre.Tests
{
    internal static class TestSupport
    {
        // Reads and writes the enemy's private state where a job shows only there.
        public static T Private<T>(this object target, string field)
        {
            return (T)Field(target, field).GetValue(target);
        }

        public static void SetPrivate(this object target, string field, object value)
        {
            Field(target, field).SetValue(target, value);
        }

        public static object Call(this object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
        }

        private static FieldInfo Field(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
    }
}
