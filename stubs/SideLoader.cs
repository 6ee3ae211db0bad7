// Stand-in for SideLoader, the modding library, which can't be had here: its load event and its
// reflection helper. The stand-in game raises the event when gameplay resumes after a load.
using System;
using System.Reflection;

namespace SideLoader
{
    public static class SL
    {
        public static event Action OnGameplayResumedAfterLoading;

        internal static void GameplayResumedAfterLoading() => OnGameplayResumedAfterLoading?.Invoke();
    }

    public static class At
    {
        /// <summary>Calls a method of the instance by name, whatever its access.</summary>
        public static object Invoke(object instance, string method, params object[] args)
        {
            return instance.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(instance, args);
        }
    }
}
