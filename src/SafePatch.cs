/*
 * Applies Harmony patches one method at a time, so a target that is missing or fails to patch
 * switches off only that patch and is reported through the logger instead of stopping the rest.
 * Apply merges each static method's class-level and method-level attributes, resolves the target
 * and adds the method as prefix, postfix or finalizer, then returns how many failed. The field
 * helpers likewise return null with a warning where AccessTools would throw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CyveNix
{
    public static class SafePatch
    {
        public delegate void Logger(string message);

        public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
        {
            name = name ?? patchClass.Name;
            int failed = 0;
            // Only static methods declared on the patch class itself are considered, public or
            // not.
            foreach (MethodInfo method in patchClass.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                List<HarmonyMethod> infos = HarmonyMethodExtensions.GetFromMethod(method);
                // Merge combines class-level and method-level attributes (the method's win), so the
                // target type may come from either.
                infos.InsertRange(0, HarmonyMethodExtensions.GetFromType(patchClass));
                if (infos.Count == 0) continue;               // an ordinary helper
                HarmonyMethod info = HarmonyMethod.Merge(infos);
                bool prefix = method.GetCustomAttribute<HarmonyPrefix>() != null;
                bool postfix = method.GetCustomAttribute<HarmonyPostfix>() != null;
                bool finalizer = method.GetCustomAttribute<HarmonyFinalizer>() != null;
                // A method carrying none of these three attributes is skipped and does not count
                // as failed.
                if (!prefix && !postfix && !finalizer) continue;
                // Used only in warnings, with "?" where the merged attributes name no type or
                // method.
                string target = (info.declaringType != null ? info.declaringType.Name : "?") + "." + (info.methodName ?? "?");
                try
                {
                    MethodBase original = Resolve(info);
                    if (original == null) { failed++; warn(name + ": " + target + " not found (game update?) - " + method.Name + " is OFF."); continue; }
                    PatchProcessor processor = harmony.CreateProcessor(original);
                    // Priority and ordering come from the merged attributes, so a HarmonyPriority
                    // on either the class or the method still applies.
                    HarmonyMethod patch = new HarmonyMethod(method) { priority = info.priority, before = info.before, after = info.after };
                    if (prefix) processor.AddPrefix(patch);
                    if (postfix) processor.AddPostfix(patch);
                    if (finalizer) processor.AddFinalizer(patch);
                    // Patching per method confines an exception here to this method alone; it is
                    // counted and the loop moves on.
                    processor.Patch();
                }
                catch (Exception ex)
                {
                    failed++;
                    warn(name + ": " + target + " could not be patched (" + ex.GetType().Name + ": " + ex.Message + ") - " + method.Name + " is OFF.");
                }
            }
            // Zero means every patch method found was applied.
            return failed;
        }

        // A fast instance-field reader that degrades: a field rename becomes "feature off", not a crash.
        // Callers null-check the result and simply skip the behaviour they need the field for.
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
        {
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception ex) { if (warn != null) warn(typeof(T).Name + "." + field + " not found (game update?): " + ex.Message); return null; }
        }

        // Same, for a static field.
        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
        {
            try
            {
                FieldInfo info = AccessTools.Field(type, field);
                // AccessTools.Field reports a missing field by returning null rather than
                // throwing, so that case is checked here.
                if (info == null) { if (warn != null) warn(type.Name + "." + field + " not found (game update?)."); return null; }
                return AccessTools.StaticFieldRefAccess<F>(info);
            }
            catch (Exception ex) { if (warn != null) warn(type.Name + "." + field + ": " + ex.Message); return null; }
        }

        private static MethodBase Resolve(HarmonyMethod info)
        {
            // Apply reports any null returned here as not found.
            if (info.declaringType == null) return null;
            switch (info.methodType ?? MethodType.Normal)
            {
                case MethodType.Constructor: return AccessTools.Constructor(info.declaringType, info.argumentTypes);
                // Looks up the static constructor, ignoring argument types.
                case MethodType.StaticConstructor: return AccessTools.Constructor(info.declaringType, null, true);
                case MethodType.Getter: return info.methodName != null ? AccessTools.PropertyGetter(info.declaringType, info.methodName) : null;
                case MethodType.Setter: return info.methodName != null ? AccessTools.PropertySetter(info.declaringType, info.methodName) : null;
                default:
                    if (info.methodName == null) return null;
                    // Given argument types pick one overload. Without them, a name with several
                    // overloads throws, which is caught below.
                    if (info.argumentTypes != null) return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    try { return AccessTools.Method(info.declaringType, info.methodName); }
                    catch (AmbiguousMatchException) { return null; }   // overloaded with no argument list to disambiguate
            }
        }
    }
}
