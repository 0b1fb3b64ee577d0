/*
 * Rewrites text for display, replacing links to update hosts and engine-related names with fixed
 * Russian words, ignoring case.
 */
using System.Text.RegularExpressions;
namespace Obhod.Core;
public static class DisplayText { public static string Clean(string text) { text = Regex.Replace(text, @"https?://[^\s""<>]*(?:github|githubusercontent)[^\s""<>]*", "источник обновлений", RegexOptions.IgnoreCase); return Regex.Replace(text, @"zapret-discord-youtube|zapret|jdoe-dev|asmith-dev|winws(?:\.exe)?", "механизм", RegexOptions.IgnoreCase); } }
