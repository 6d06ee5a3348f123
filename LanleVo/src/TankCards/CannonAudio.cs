/*
 * Loads cannon.wav into a Unity AudioClip by reflecting on AudioClip's non-public creation
 * methods, and plays it at a world position through the game's split-screen audio manager. Load
 * reports every failure through plugin.Note instead of throwing, and a previously loaded clip is
 * replaced only after the new one uploads. Play needs a successful Load first; otherwise it notes
 * the failure once. warnedPlayback limits playback errors to one note per loaded clip, and Dispose
 * destroys the clip.
 */
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    internal sealed class CannonAudio : IDisposable
    {
        readonly TankPlugin plugin; AudioClip clip; bool warnedPlayback;
        internal CannonAudio(TankPlugin plugin) { this.plugin = plugin; }
        internal void Load(string directory)
        {
            try
            {
                string file = Path.Combine(directory, "cannon.wav");
                // The size cap is checked before File.ReadAllBytes pulls the whole file into
                // memory.
                if (new FileInfo(file).Length > 32L*1024L*1024L) throw new InvalidDataException("Sound file exceeds 32 MiB");
                PcmWave wave = PcmWave.Decode(File.ReadAllBytes(file));
                var flags = System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static;
                var construct = typeof(AudioClip).GetMethod("Construct_Internal", flags);
                var userSound = typeof(AudioClip).GetMethod("CreateUserSound", flags);
                // The SetData overload is picked by its exact parameter types (AudioClip, float[],
                // int, int) and is invoked as a static method.
                var setData = typeof(AudioClip).GetMethod("SetData", flags, null, new[]{typeof(AudioClip), typeof(float[]), typeof(int), typeof(int)}, null);
                if (construct == null || userSound == null || setData == null) throw new InvalidDataException("Audio bootstrap missing; install the included BepInEx/patchers folder and restart");
                AudioClip loaded = (AudioClip)construct.Invoke(null, null);
                // samples holds the values of every channel, so dividing by channels gives the
                // frame count: 88,200 stereo samples make 44,100 frames.
                userSound.Invoke(loaded, new object[]{"Tank cannon", wave.samples.Length/wave.channels, wave.channels, wave.rate, false});
                // When the upload reports false, the new clip is destroyed and any earlier clip
                // stays in use.
                if(!(bool)setData.Invoke(null,new object[]{loaded,wave.samples,wave.samples.Length/wave.channels,0})) { UnityEngine.Object.Destroy(loaded); throw new InvalidDataException("Could not upload WAV samples"); }
                if(clip) UnityEngine.Object.Destroy(clip); clip=loaded;
                // Resetting the flag lets a playback failure with the new clip be reported again.
                warnedPlayback=false;
                plugin.Note("Loaded replaceable cannon.wav (" + clip.length.ToString("0.00") + " seconds)");
            }
            catch(Exception error){plugin.Note("Cannon sound could not load: "+error.ToString()+". Use a PCM 16-bit WAV named cannon.wav beside the plugin DLL.");}
        }
        internal void Play(Vector3 position)
        { try { if (!clip) throw new InvalidOperationException("No cannon sound loaded; check the startup audio/bootstrap log"); if (!Sounds.SplitScreenAudio.SplitScreenAudioManager.instance) throw new InvalidOperationException("Native audio manager is not available"); Sounds.SplitScreenAudio.SplitScreenAudioManager.PlayClipAtPoint(position, clip, 1f, 1f); }
            catch (Exception error) { if (!warnedPlayback) { warnedPlayback=true; plugin.Note("Cannon playback failed: " + error); } } }
        public void Dispose(){if(clip)UnityEngine.Object.Destroy(clip);clip=null;}
    }
}
