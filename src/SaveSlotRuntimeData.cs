/*
 * Holds one save slot in memory: its JSON state, version stamps, title, UTC save time, preview
 * image as base64 text and decoded texture, save type and file info.
 */
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace Serialization
{
    public struct SaveSlotRuntimeData
    {        
        public JObject state;
        public System.Version SavingSystemVersion;
        public string Title;
        public System.Version GameVersion;
        public System.DateTime DateTimeUtc;
        /// <summary>
        /// Converted from DateTimeUtc with the machine's local time zone on every read.
        /// </summary>
        public System.DateTime DateTimeLocal => TimeZoneInfo.ConvertTimeFromUtc(DateTimeUtc, TimeZoneInfo.Local);
        public string PreviewImageBase64;
        public Texture2D PreviewTexture;
        /// <summary>
        /// Base64 text alone doesn't count; true only once a texture is assigned.
        /// </summary>
        public bool IsPreviewTextureExistAndDecoded => PreviewTexture != null;
        public string SaveType;
        public System.IO.FileInfo FileInfo;
        /// <summary>
        /// True only when every field equals its default, e.g. a slot declared but never filled.
        /// </summary>
        public bool IsDefault() => Equals(default(SaveSlotRuntimeData));
    }
}
