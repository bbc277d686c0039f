/*
 * Gathers reflection helpers that read, write or invoke instance members by name whatever their
 * access, a coroutine wrapper that runs callbacks around each step of another IEnumerator, and a
 * Harmony transpiler helper that turns the instruction before a chosen comparison or branch into a
 * call. The UI helpers hide siblings, phrase elapsed time, and lay out mod slots in a scrolling
 * grid whose column width comes from FlexibleConformToContainer. AdjustScroll reads the rect of
 * the content's parent, so the content must already sit under its viewport. The enums name launch
 * modes, download progress, slot states and dependency version checks.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace LethalModManager
{
    internal static class LMM_Utils
    {
        // Useful method-related functions

        public static object InvokeMethod(this object OBJECT, string METHOD, params object[] PARAMETERS)
        {
            // Only instance members are searched, so a static or unknown name makes GetMethod
            // return null and the chained Invoke throw, and overloads sharing the name make the
            // lookup ambiguous.
            return OBJECT.GetType().GetMethod(METHOD, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Invoke(OBJECT, PARAMETERS);
        }

        public static T GetField<T>(this object OBJECT, string FIELD) // You can use nameof()
        {
            // The cast unboxes or converts the stored value as it is, so asking for a T that
            // differs from the field's type throws InvalidCastException.
            return (T) OBJECT.GetType().GetField(FIELD, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .GetValue(OBJECT);
        }

        public static T SetField<T>(this object OBJECT, string FIELD, T VALUE)
        {
            OBJECT.GetType().GetField(FIELD, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .SetValue(OBJECT, VALUE);
            // The value passed in is returned so a call can stand inside a larger expression.
            return VALUE;
        }

        public static IEnumerator HarmonyEnumerator(this IEnumerator Enumerator, Action everyLoop, Action<object> everyEnumeratorLoop)
            => HarmonyEnumerator(Enumerator, YieldPrefix: everyEnumeratorLoop, YieldPostfix: everyLoop == null ? null : _ => everyLoop());

        public static IEnumerator HarmonyEnumerator(IEnumerator Enumerator, Action EnumeratorPrefix = null, Action EnumeratorPostfix = null, Action<object> YieldPrefix = null, Func<object, object> YieldAction = null, Action<object> YieldPostfix = null)
        {
            if(EnumeratorPrefix != null) EnumeratorPrefix();
            while(Enumerator.MoveNext())
            {
                object CurrentItem = Enumerator.Current;
                if(YieldPrefix != null) YieldPrefix(CurrentItem);
                // Each item of the wrapped enumerator is yielded once; with no YieldAction the
                // original item is yielded, so waits and nested coroutines keep their effect.
                yield return YieldAction != null ? YieldAction(CurrentItem) : CurrentItem;
                if(YieldPostfix != null) YieldPostfix(CurrentItem);
            }
            // This runs only once the wrapped enumerator reports no more items, so a coroutine
            // stopped partway never reaches it.
            if(EnumeratorPostfix != null) EnumeratorPostfix();
        }

        public static IEnumerable<CodeInstruction> ReplaceComparisonCI(IEnumerable<CodeInstruction> instructions, object operand, OpCode CheckForOpcode, bool CheckLess = false, bool CheckLessEqual = false, bool CheckEqual = false, bool CheckGreaterEqual = false, bool CheckGreater = false, bool CheckModulo = false, bool CheckForLoop = false, bool CheckNewArray = false, bool CheckParameter = false)
        {
            var lii = new List<CodeInstruction>(instructions);
            // The scan starts at 1 because a match rewrites the instruction before it; only opcode
            // and operand change, so labels on that instruction survive. With CheckLess and
            // ldc.i4, "ldc.i4 10; blt" becomes "call operand; blt".
            for(int i = 1; i < lii.Count; i++)
                if((((CheckLess && (lii[i].opcode == OpCodes.Blt || lii[i].opcode == OpCodes.Blt_S)) || (CheckLessEqual && (lii[i].opcode == OpCodes.Ble || lii[i].opcode == OpCodes.Ble_S)) || (CheckEqual && (lii[i].opcode == OpCodes.Beq || lii[i].opcode == OpCodes.Beq_S)) || (CheckGreaterEqual && (lii[i].opcode == OpCodes.Bge || lii[i].opcode == OpCodes.Bge_S)) || (CheckGreater && (lii[i].opcode == OpCodes.Bgt || lii[i].opcode == OpCodes.Bgt_S)) || (CheckModulo && (lii[i].opcode == OpCodes.Rem)) || (CheckForLoop && (lii[i].opcode == OpCodes.Brtrue || lii[i].opcode == OpCodes.Brtrue_S)) || (CheckNewArray && (lii[i].opcode == OpCodes.Newarr)) || (CheckParameter && (lii[i].opcode == OpCodes.Call))) &&
                    lii[i - 1].opcode == CheckForOpcode))
                {
                    lii[i - 1].opcode = OpCodes.Call;
                    lii[i - 1].operand = operand;
                }
            return lii.AsEnumerable();
        }

        // UI Management

        public static void HideOthersInParent(Transform Special, bool HideAll = false)
        {
            if(Special == null) return;
            // Every sibling, Special included, is hidden first, then Special alone is shown again
            // unless HideAll is set.
            for(int i = 0; i < Special.parent.childCount; i++) Special.parent.GetChild(i).gameObject.SetActive(false);
            if(!HideAll) Special.gameObject.SetActive(true);
        }

        public static string HowLongAgo(DateTime OldTime)
        {
            var difference = DateTime.UtcNow.Subtract(OldTime);
            // Each branch reads one component of the span against an inclusive limit: 90 minutes
            // passes the hour limit and gives Hours 1, "an hour ago"; 45 days gives 45 / 30 = 1,
            // "a month ago"; 400 days gives "a year ago".
            return difference <= TimeSpan.FromSeconds(60) ?
            difference.Seconds != 1 ? $"{difference.Seconds} seconds ago" : "a second ago" :
            difference <= TimeSpan.FromMinutes(60) ?
            difference.Minutes > 1 ? $"{difference.Minutes} minutes ago" : "a minute ago" :
            difference <= TimeSpan.FromHours(24) ?
            difference.Hours > 1 ? $"{difference.Hours} hours ago" : "an hour ago" :
            difference <= TimeSpan.FromDays(30) ?
            difference.Days > 1 ? $"{difference.Days} days ago" : "yesterday" :
            difference <= TimeSpan.FromDays(365) ?
            difference.Days / 30 > 1 ? $"{difference.Days / 30} months ago" : "a month ago" :
            difference.Days / 365 > 1 ? $"{difference.Days / 365} years ago" : "a year ago";
        }

        public static float FlexibleConformToContainer(float ContainerWidth, float MinimumWidth,  float PreferredWidth, float FlexibleWidth)
        {

            // With container 2000 and AdjustScroll's widths, max(0, 800) = 800 fits 2 columns,
            // 2000 / 2 = 1000, below 1657 and 2000, so 1000. A container of 600 fits 0 columns,
            // the division is infinite and 600 wins.
            return Mathf.Min(ContainerWidth / Mathf.Floor(ContainerWidth / Mathf.Max(PreferredWidth - FlexibleWidth, MinimumWidth)), PreferredWidth + FlexibleWidth, ContainerWidth);
        }

        public static void AdjustScroll(Transform Content, bool Override = false)
        {
            if(!Content.gameObject.activeSelf && !Override) return;
            float ContainerWidth = Content.parent.Find<RectTransform>().rect.width;
            if(ContainerWidth <= 0f) return;
            float ITEM_WIDTH = FlexibleConformToContainer(ContainerWidth, 800f, 828.5f, 828.5f);
            // At least one column, even when an item is wider than the container.
            float ModsInLine = Mathf.Floor(Mathf.Max(ContainerWidth / ITEM_WIDTH, 1f));
            int ActiveItemCount = 0;
            for(int i = 0; i < Content.childCount; i++)
            {
                RectTransform Child = Content.GetChild(i).Find<RectTransform>();
                Child.sizeDelta = new Vector2(ITEM_WIDTH - 2f, 134f);
                // Position uses the count of active items placed so far, so a hidden child takes
                // the next active child's spot and leaves no gap.
                float Row = Mathf.Floor(ActiveItemCount / ModsInLine);
                Child.anchoredPosition = new Vector3((ActiveItemCount % ModsInLine + 0.5f) * ITEM_WIDTH - ContainerWidth / 2f, Row * -135f - 1f);
                if(Child.gameObject.activeSelf) ActiveItemCount++;
            }
            Content.Find<RectTransform>().offsetMax = Vector2.zero;
            // The bottom offset drops by 135 per row of active items, less the viewport height: 5
            // items at 2 per row give 3 rows, -405 plus that height.
            Content.Find<RectTransform>().offsetMin = new Vector2(0f, -135f * Mathf.Ceil(ActiveItemCount / ModsInLine) + Content.parent.Find<RectTransform>().rect.height);
        }
    }

    public static class TransformExtensions
    {
        public static T Find<T>(this Transform TransformParent, string n = null)
        {
            // With a name, a missing child gives default(T); without one, the component is read
            // from this transform itself.
            return n != null ? TransformParent.Find(n) ? TransformParent.Find(n).GetComponent<T>() : default(T) : TransformParent.GetComponent<T>();
        }
    }

    public enum LaunchOptions : int
    {
        None,
        Online,
        LAN
    }

    public enum ModStatus : int
    {
        Missing,
        Downloading,
        Downloaded,
        Extracting,
        Installed
    }

    /// <summary>
    /// Lobby sync maps a profile value of 1 to Preferred, 0 to Optional and anything else to
    /// Forced.
    /// </summary>
    public enum ModSlotState : int
    {
        Required,
        Preferred,
        Optional,
        Forced,
        Enabled,
        Disabled
    }

    public enum DependentVersionChecks : int
    {
        Once,
        Latest,
        All,
    }
}
