/*
 * Loads icon bitmaps from resources embedded in the assembly, looked up by their exact manifest
 * name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Gridhive
{
    internal static class Properties
    {
        /// <summary>
        /// A missing resource throws ArgumentException here instead of returning null, so the
        /// Bitmap constructor never receives a null stream.
        /// </summary>
        public static Stream GetStream(string resourceName) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ??
            throw new ArgumentException($"The embedded resource '{resourceName}' was not found.", nameof(resourceName));

        public static Bitmap GetBitmap(string resourceName) =>
            new Bitmap(GetStream(resourceName));

        /// <summary>
        /// These fields load during static initialization, so any missing name makes the first use
        /// of Properties fail with a TypeInitializationException.
        /// </summary>
        public static readonly Bitmap IconGridhive = GetBitmap("gridhive-gridhive");
        public static readonly Bitmap IconApt = GetBitmap("gridhive-apt");
        public static readonly Bitmap IconGrd = GetBitmap("gridhive-grd");
        public static readonly Bitmap IconMkApt = GetBitmap("gridhive-mk-apt");
        public static readonly Bitmap IconMkGrd = GetBitmap("gridhive-mk-grd");
    }
}
