// Stand-in for MonoMod's HookEndpointManager, handing the hooks on to Harmony. Only what the
// plug-in's hooks need: instance methods with no arguments and no result.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        [ThreadStatic]
        private static bool runningOriginal;

        /// <summary>Every call of the method runs the hook, given an orig that runs the hook added before it, or the method's own body.</summary>
        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var methodHooks)) methodHooks.Remove(hookDelegate);
        }

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            var methodHooks = hooks[__originalMethod];
            if (runningOriginal || methodHooks.Count == 0)
            {
                runningOriginal = false;
                return true;
            }
            RunHook(methodHooks.ToArray(), methodHooks.Count - 1, __originalMethod, __instance);
            return false;
        }

        // Action<object> also stands for the hook's Action<T> orig, as delegates are contravariant.
        private static void RunHook(Delegate[] methodHooks, int index, MethodBase method, object self)
        {
            if (index < 0)
            {
                runningOriginal = true;
                method.Invoke(self, null);
                return;
            }
            methodHooks[index].DynamicInvoke((Action<object>)(instance => RunHook(methodHooks, index - 1, method, instance)), self);
        }
    }
}
