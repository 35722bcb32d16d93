/*
 * Stand-in for the product's core library (Zentevik.GALNENIA.SpeechExec.Core): the object
 * factory that keeps one instance per type, and the dictionary extension the controllers call.
 */
using System;
using System.Collections.Generic;

namespace Zentevik.GALNENIA.SpeechExec.Core
{
    public static class ObjectFactory
    {
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        /// <summary>The registered instance, else one made with T's parameterless constructor and kept.</summary>
        public static T GetInstance<T>()
        {
            lock (Instances)
            {
                if (!Instances.TryGetValue(typeof(T), out var instance))
                {
                    instance = Activator.CreateInstance<T>();
                    Instances[typeof(T)] = instance;
                }
                return (T)instance;
            }
        }

        public static void RegisterInstance<T>(T instance)
        {
            lock (Instances)
            {
                Instances[typeof(T)] = instance;
            }
        }

        public static void UnregisterInstance(Type type)
        {
            lock (Instances)
            {
                Instances.Remove(type);
            }
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Core.Extensions
{
    public static class IDictionaryExtension
    {
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (var entry in source)
            {
                target.Add(entry.Key, entry.Value);
            }
        }
    }
}
