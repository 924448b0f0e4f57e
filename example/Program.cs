/*
 * Plays out one scripted round against the Mimic plug-in and prints a report. It reads --voice and
 * --chat, takes microphone samples from a WAV file or the built-in voice, then builds the world
 * through HostWorld in the order it needs. A log listener records every state the Mimic enters.
 * Each phase then runs frames until a condition holds: a voice capture exists, the lure plays, the
 * kill collider activates, and the Mimic returns to SeekCorpse. A phase that misses its time limit
 * throws TimeoutException out of Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MimicMonster;
using UnityEngine;

namespace MimicHost;

/// <summary>
/// Plays the host's part for one round: loads the plug-in, builds a level with two players and
/// the Mimic, and runs frames while the local player talks and chats, the other player dies and
/// the Mimic lures, disguises itself, hunts and lands its jumpscare.
/// Usage: example [--voice FILE.wav] [--chat TEXT]...
/// </summary>
internal static class Program
{
    /// <summary>
    /// The list starts with Spawn, because the log listener is only attached after HostWorld.Spawn.
    /// Each logged change then appends its target state.
    /// </summary>
    private static readonly List<string> States = new List<string> { "Spawn" };

    private static int Main(string[] args)
    {
        string voiceFile = null;
        var chatLines = new List<string>();
        // Arguments are read in pairs. An unknown flag is skipped with its value, and a trailing
        // lone argument is ignored. A repeated --voice keeps the last file, while each --chat adds
        // a line.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--voice")
            {
                voiceFile = args[i + 1];
            }
            else if (args[i] == "--chat")
            {
                chatLines.Add(args[i + 1]);
            }
        }
        if (chatLines.Count == 0)
        {
            chatLines.Add("over here, I found the extraction point");
        }
        short[] mic = null;
        if (voiceFile != null)
        {
            try
            {
                mic = ReadWav(voiceFile);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Console.WriteLine($"[Host] voice file '{voiceFile}' not used ({e.Message}); talking with the built-in voice.");
            }
        }
        mic ??= HostWorld.SyntheticVoice(3f);

        // A fixed seed makes Unity's random choices repeat from run to run.
        UnityEngine.Random.InitState(7);
        HostWorld.LoadPlugin(typeof(MimicMonsterPlugin));
        HostWorld.LoadLevel(multiplayer: true);
        // Player 1 stands 16 units from the Mimic at the origin. Player 2 stands about 24.7 away
        // (√(24² + 6²)).
        PlayerAvatar local = HostWorld.AddPlayer("Player 1", 1001, true, new Vector3(16f, 0f, 0f), new[] { 1, 4 }, new[] { 2, 5 });
        PlayerAvatar other = HostWorld.AddPlayer("Player 2", 2001, false, new Vector3(-24f, 0f, 6f), new[] { 3, 6, 7 }, new[] { 8, 9 });
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);
        HostWorld.Spawn(mimic);
        // The Mimic logs each state change as "[EnemyMimic][State] From -> To  (...)".
        Application.logMessageReceived += (text, _, _) =>
        {
            if (text.StartsWith("[EnemyMimic][State]"))
            {
                // From "A -> B  (...)", splitting at "-> " leaves "B  (...)", and the first word
                // gives "B".
                States.Add(text.Split("-> ")[1].Split(' ')[0]);
            }
        };

        Console.WriteLine("[Host] Player 1 talks.");
        var stream = new Photon.Voice.LocalVoiceFramed<short>();
        local.voiceChat.isTalking = true;
        // The capture needs 2.5 s, so a short recording is repeated.
        while (Captures(local).SnippetCount == 0)
        {
            HostWorld.Talk(stream, mic);
        }
        local.voiceChat.isTalking = false;
        TTSVoice localVoice = local.GetComponentInChildren<TTSVoice>();
        foreach (string line in chatLines)
        {
            Console.WriteLine($"[Host] Player 1 says in chat: {line}");
            localVoice.TTSSpeakNow(line, false);
        }

        Transform lureSource = null;
        float stalkSpeed = 0f;
        // While it waits, this also records the highest Speed seen during Stalk. The assignment
        // inside the condition keeps the found child for use after the loop.
        Run(() =>
        {
            if (mimic.currentState == EnemyMimic.State.Stalk)
            {
                stalkSpeed = Mathf.Max(stalkSpeed, mimic.mimicAnimator.GetFloat("Speed"));
            }
            return (lureSource = mimic.transform.Find("MimicVoiceSource")) != null && lureSource.GetComponent<AudioSource>().isPlaying;
        }, 60f, "the voice lure");
        // The wait returned true, so lureSource holds the playing voice source.
        AudioSource lure = lureSource.GetComponent<AudioSource>();
        Vector3 lurePosition = lureSource.position;

        Console.WriteLine("[Host] Player 2 dies near the Mimic.");
        other.isDisabled = true;
        // The death head is placed 4 units beside the Mimic and 0.2 up before it is marked
        // triggered.
        other.playerDeathHead.transform.position = mimic.transform.position + new Vector3(4f, 0.2f, 0f);
        other.playerDeathHead.triggered = true;
        string huntBand = "(none)";
        Run(() =>
        {
            Animator disguised = mimic.disguiseRigParent.GetComponentInChildren<Animator>();
            if (mimic.currentState == EnemyMimic.State.Hunt && disguised != null)
            {
                // Overwritten on every Hunt frame, so the report shows the last clip seen before
                // the kill.
                huntBand = disguised.GetCurrentAnimatorClipInfo(0)[0].clip.name;
            }
            return mimic.hurtCollider.gameObject.activeSelf;
        }, 30f, "the jumpscare kill");
        // Read in the frame the collider turned on, before the Mimic moves on.
        Vector3 killPosition = mimic.hurtCollider.transform.position;
        Run(() => mimic.currentState == EnemyMimic.State.SeekCorpse, 5f, "the return to SeekCorpse");

        // true includes inactive objects, so the disguise is found even when hidden.
        PlayerCosmetics disguise = mimic.disguiseRigParent.GetComponentInChildren<PlayerCosmetics>(true);
        Console.WriteLine();
        Console.WriteLine($"J1 load: MimicMonster loaded; {MimicVoiceCapture.All.Count} player(s) carry a MimicVoiceCapture");
        Console.WriteLine($"J2 mic capture: Player 1 holds {Captures(local).SnippetCount} snippet(s); voice-viable views [{string.Join(", ", MimicVoiceCapture.VoiceViablePlayers)}]");
        Console.WriteLine($"J3 TTS chat: Player 1 holds {Captures(local).ChatLineCount} chat line(s)");
        Console.WriteLine($"J4 voice lure: {lure.clip.length:F1} s clip played from {mimic.name}/{lureSource.name} at {lurePosition} on mixer {lure.outputAudioMixerGroup.name}");
        Console.WriteLine($"J6 states: {string.Join(" -> ", States)}");
        Console.WriteLine($"J7 disguise: cosmetics [{string.Join(", ", disguise.cosmeticEquippedRaw)}] colours [{string.Join(", ", disguise.colorsEquipped)}] on {disguise.name}");
        Console.WriteLine($"J9 jumpscare: kill collider enabled at {killPosition} on Player 1 (vision point {local.PlayerVisionTarget.VisionTransform.position})");
        // A Mimic without an AudioSource is reported as zero footsteps.
        AudioSource steps = mimic.GetComponent<AudioSource>();
        Console.WriteLine($"J10 disguise animation: '{huntBand}' while hunting");
        Console.WriteLine($"J11 native locomotion: animator Speed up to {stalkSpeed:F1} while stalking; {(steps == null ? 0 : steps.oneShots.Count)} footstep sound(s), as the blank rig's foot bones never move");
        return 0;
    }

    /// <summary>
    /// Relies on the plug-in having added this component to the avatar's object.
    /// </summary>
    private static MimicVoiceCapture Captures(PlayerAvatar player) => player.GetComponent<MimicVoiceCapture>();

    private static void Run(Func<bool> done, float maxSeconds, string what)
    {
        // Turns a missed deadline into an exception that names the step.
        if (!HostWorld.RunUntil(done, maxSeconds))
        {
            throw new TimeoutException($"[Host] {what} did not happen within {maxSeconds} s.");
        }
    }

    /// <summary>Reads a 16-bit mono PCM WAV file at 48 kHz.</summary>
    private static short[] ReadWav(string path)
    {
        // The using declaration closes the file on return and on every throw.
        using var reader = new BinaryReader(File.OpenRead(path));
        // The header must be "RIFF", a size and "WAVE", in that order.
        if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException("not a RIFF WAVE file");
        }
        bool formatOk = false;
        // Every chunk starts with an 8-byte id and size, so the loop stops once fewer than 8 bytes
        // remain.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string id = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            if (id == "fmt ")
            {
                short format = reader.ReadInt16();
                short channels = reader.ReadInt16();
                int rate = reader.ReadInt32();
                // Skips the byte rate (4 bytes) and block align (2 bytes) to reach the bit depth.
                reader.ReadBytes(6);
                short bits = reader.ReadInt16();
                // Skips any extension beyond the 16 basic bytes; a size of 18 skips 2.
                reader.ReadBytes(size - 16);
                formatOk = format == 1 && channels == 1 && rate == 48000 && bits == 16;
                if (!formatOk)
                {
                    throw new InvalidDataException($"needs 16-bit mono PCM at 48 kHz, not format {format}, {channels} channel(s), {rate} Hz, {bits} bit");
                }
            }
            else if (id == "data" && formatOk)
            {
                // Two bytes per sample: 96000 bytes give 48000 samples, one second; an odd final
                // byte is left unread.
                var samples = new short[size / 2];
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = reader.ReadInt16();
                }
                if (samples.Length < HostWorld.MicFrameSamples)
                {
                    throw new InvalidDataException("shorter than one 20 ms frame");
                }
                return samples;
            }
            else
            {
                // Chunks are padded to an even length, so a size of 5 skips 6 bytes.
                reader.ReadBytes(size + (size & 1));
            }
        }
        throw new InvalidDataException("no PCM data chunk");
    }
}
