/*
 * Defines a shared palette of static Color32 values, each given as red, green, blue and alpha
 * bytes from 0 to 255.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.Xml.XPath;

namespace LethalModManager
{
    /// <summary>
    /// The fields are static and not readonly, so assigning one at runtime changes that color for
    /// every later reader.
    /// </summary>
    public struct LMM_Colors
    {
        /// <summary>
        /// An alpha of 201 out of 255 makes this tint about 79 percent opaque, so whatever lies
        /// behind it still shows through faintly.
        /// </summary>
        public static Color32 Background_Tint = new(58, 0, 0, 201);
        public static Color32 Logo_Mult = new(255, 255, 255, 255);
        public static Color32 Primary_Frame = new(79, 0, 0, 255);
        public static Color32 Primary_Border = new(202, 48, 0, 255);
        public static Color32 Secondary_Border = new(64, 0, 0, 255);
        public static Color32 Primary_Text = new(255, 122, 0, 255);
        public static Color32 Secondary_Text_Icons = new(202, 48, 0, 255);
        /// <summary>
        /// An alpha of 0 makes this color fully transparent, even though its color channels are
        /// white.
        /// </summary>
        public static Color32 Unknown_1 = new(255, 255, 255, 0);
        public static Color32 Dropdown_Normal = new(87, 0, 0, 255);
        /// <summary>
        /// Highlighted and Selected hold the same value, so those two states look identical.
        /// </summary>
        public static Color32 Dropdown_Highlighted = new(118, 0, 0, 255);
        public static Color32 Dropdown_Selected = new(118, 0, 0, 255);
        public static Color32 Dropdown_Pressed = new(0, 0, 0, 255);
    }
}
