/*
 * Checks how players' voices are captured and how a Mimic plays them back. MimicVoiceCapture keeps
 * mic snippets and TTS chat lines for the local player and marks that player voice-viable. A Mimic
 * lure then plays a snippet from a MimicVoiceSource child, either directly in solo play or after
 * paced VoiceChunkRPC chunks in multiplayer, or it speaks a chat line through a stripped TTSVoice
 * clone. At the 48000 Hz rate the chunk RPC passes, 960 samples are one 20 ms frame, and a
 * 125-frame snippet is 120000 samples.
 */
using MimicHost;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MimicMonster.Tests;

public class VoiceTests
{
    /// <summary>
    /// Expected clip name of the line the debug TTS lure speaks.
    /// </summary>
    private const string DebugLine = "hey, I found a bunch of loot back here - come help me carry it";

    /// <summary>
    /// Marks the player as talking and feeds frames × 0.02 seconds of synthetic voice. For example,
    /// 125 frames is 2.5 seconds.
    /// </summary>
    private static void Talk(PlayerAvatar player, int frames)
    {
        player.voiceChat.isTalking = true;
        HostWorld.Talk(new LocalVoiceFramed<short>(), HostWorld.SyntheticVoice(frames * 0.02f));
    }

    /// <summary>
    /// Returns null until a lure source child exists.
    /// </summary>
    private static AudioSource Lure(EnemyMimic mimic) => mimic.transform.Find("MimicVoiceSource")?.GetComponent<AudioSource>();

    [Fact]
    public void J1_LoadedPluginGivesEachWakingAvatarOneCapture_SceneLoadEmptiesViablePlayers()
    {
        Level.Load(false);
        PlayerAvatar player = Level.Local(Vector3.zero);

        Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("brarerix.mimicmonster"));
        Assert.Single(player.GetComponentsInChildren<MimicVoiceCapture>(true));
        // The viable-player set is static, so a scene load is what empties it.
        MimicVoiceCapture.VoiceViablePlayers.Add(1001);
        SceneManager.LoadScene("Next");
        Assert.Empty(MimicVoiceCapture.VoiceViablePlayers);
    }

    [Fact]
    public void J2_LocalTalkFillsOneSnippetAndMakesThePlayerViable_RemoteCaptureIgnoresFrames()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(Vector3.zero);
        PlayerAvatar other = Level.Other(new Vector3(5f, 0f, 0f));

        Talk(local, 125);

        Assert.Equal(1, Level.Capture(local).SnippetCount);
        Assert.Equal(0, Level.Capture(other).SnippetCount);
        Assert.Equal(new[] { 1001 }, MimicVoiceCapture.VoiceViablePlayers);
    }

    [Fact]
    public void Capture_StartsOnlyOnATalkingFrame_FillsAcrossSilence_ThenCoolsDownEightSeconds()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(Vector3.zero);
        MimicVoiceCapture capture = Level.Capture(local);
        var stream = new LocalVoiceFramed<short>();

        // Ten frames fed while not talking start nothing.
        HostWorld.Talk(stream, new short[960 * 10]);
        Assert.Equal(0, capture.SnippetCount);
        Assert.Empty(MimicVoiceCapture.VoiceViablePlayers);

        // One talking frame starts a capture, and 124 silent frames finish it: 125 frames make one
        // snippet.
        local.voiceChat.isTalking = true;
        HostWorld.Talk(stream, new short[960]);
        local.voiceChat.isTalking = false;
        HostWorld.Talk(stream, new short[960 * 124]);
        Assert.Equal(1, capture.SnippetCount);

        // The 390 frames (7.8 s) fall inside the eight-second cooldown. The next 140 reach 530
        // frames, past 400 of cooldown plus 125 of capture, so a second snippet completes.
        local.voiceChat.isTalking = true;
        HostWorld.Talk(stream, new short[960 * 390]);
        Assert.Equal(1, capture.SnippetCount);
        HostWorld.Talk(stream, new short[960 * 140]);
        Assert.Equal(2, capture.SnippetCount);
    }

    [Fact]
    public void Rings_KeepTheSixNewestSnippetsAndChatLines()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(Vector3.zero);
        TTSVoice voice = local.GetComponentInChildren<TTSVoice>();

        // Each snippet takes 125 frames plus a 400-frame cooldown, so 7 × 525 frames yields seven
        // snippets, of which the ring keeps six.
        Talk(local, 7 * 525);
        for (int i = 0; i < 7; i++)
        {
            voice.TTSSpeakNow("line " + i, false);
        }

        Assert.Equal(6, Level.Capture(local).SnippetCount);
        Assert.Equal(6, Level.Capture(local).ChatLineCount);
        Assert.Contains("captured TTS-chat line #6", Level.Logs[^1].text);
    }

    [Fact]
    public void J3_LocalTtsLineIsCapturedAndMakesThePlayerViable_BlankOrOthersLinesAreNot()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(Vector3.zero);
        PlayerAvatar other = Level.Other(new Vector3(5f, 0f, 0f));

        // A whitespace-only line and a line spoken by another player are both ignored.
        local.GetComponentInChildren<TTSVoice>().TTSSpeakNow("   ", false);
        other.GetComponentInChildren<TTSVoice>().TTSSpeakNow("not mine", false);
        Assert.Equal(0, Level.Capture(local).ChatLineCount + Level.Capture(other).ChatLineCount);

        local.GetComponentInChildren<TTSVoice>().TTSSpeakNow("follow me", false);
        Assert.Equal(1, Level.Capture(local).ChatLineCount);
        Assert.Equal(new[] { 1001 }, MimicVoiceCapture.VoiceViablePlayers);
    }

    [Fact]
    public void J4_SoloLurePlaysTheSnippetFilteredAndFadedFromOneMimicVoiceSource()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
        Level.Other(new Vector3(-10f, 0f, 0f));
        Talk(local, 125);

        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        AudioSource lure = Lure(mimic);

        Assert.True(lure.isPlaying);
        Assert.Equal(120000, lure.clip.samples);
        Assert.Equal((0.9f, 1f, 1f, 20f, AudioRolloffMode.Linear), (lure.volume, lure.spatialBlend, lure.minDistance, lure.maxDistance, lure.rolloffMode));
        Assert.Same(HostWorld.PlayerVoiceMixer, lure.outputAudioMixerGroup);
        var data = new float[120000];
        lure.clip.GetData(data, 0);
        // The clip fades to silence at both ends, while its middle keeps sound.
        Assert.Equal(0f, data[0]);
        Assert.Equal(0f, data[^1]);
        Assert.NotEqual(0f, data[60000]);

        // A second lure reuses the existing source instead of adding another.
        mimic.DebugForceVoiceLure();
        int sources = 0;
        foreach (Transform child in mimic.transform)
        {
            sources += child.name == "MimicVoiceSource" ? 1 : 0;
        }
        Assert.Equal(1, sources);
    }

    [Fact]
    public void J4_MultiplayerLureArrivesThroughPacedChunkRpcs()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(new Vector3(10f, 0f, 0f));
        Level.Other(new Vector3(-10f, 0f, 0f));
        Talk(local, 125);

        EnemyMimic mimic = Level.Mimic(Vector3.zero);
        // Nothing plays at spawn or after 1.2 seconds, and the clip has arrived by 1.6. Its 120000
        // 16-bit samples are 240000 bytes sent in 30 chunks.
        Assert.Null(Lure(mimic));
        HostWorld.Run(1.2f);
        Assert.Null(Lure(mimic));
        HostWorld.Run(0.4f);
        Assert.Equal(120000, Lure(mimic).clip.samples);
        Assert.True(Level.Logged("broadcast snippet in 30 paced chunk(s) for Mimic view 3001"));
    }

    [Fact]
    public void ChunkReassembly_NeedsChunkZeroFirstAndEveryIndex_DropsBadOrForeignChunks()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(Vector3.zero);
        PlayerAvatar other = Level.Other(new Vector3(5f, 0f, 0f));
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);
        var chunk = new byte[] { 0, 64, 0, 64 };
        void Send(PlayerAvatar from, byte[] bytes, int index, int total) =>
            from.photonView.RPC("VoiceChunkRPC", RpcTarget.All, bytes, index, total, 48000, 3001);

        // Chunk 1 before chunk 0 is ignored. Once chunk 0 arrives, an 8193-byte chunk and indices
        // −1 and 2 are all dropped.
        Send(local, chunk, 1, 2);
        Send(local, chunk, 0, 2);
        Send(local, new byte[8193], 1, 2);
        Send(local, chunk, -1, 2);
        Send(local, chunk, 2, 2);
        Assert.Null(Lure(mimic));

        // Two 4-byte chunks make 8 bytes, which is four 16-bit samples.
        Send(local, chunk, 1, 2);
        Assert.Equal(4, Lure(mimic).clip.samples);

        // Neither the 31-chunk sequence nor a chunk from the other player's view replaces that
        // four-sample clip.
        for (int i = 0; i < 31; i++)
        {
            Send(local, new byte[2], i, 31);
        }
        Send(other, new byte[2], 0, 1);
        Assert.Equal(4, Lure(mimic).clip.samples);
    }

    [Fact]
    public void J5_ChatOnlyPlayerIsSpokenByOneStrippedTtsCloneOnTheMimic()
    {
        Level.Load(true);
        PlayerAvatar local = Level.Local(Vector3.zero);
        Level.Other(new Vector3(30f, 0f, 0f));
        local.GetComponentInChildren<TTSVoice>().TTSSpeakNow("come here", false);

        EnemyMimic mimic = Level.Mimic(new Vector3(5f, 0f, 0f));
        TTSVoice clone = mimic.GetComponentInChildren<TTSVoice>(true);
        AudioSource source = clone.GetComponent<AudioSource>();

        Assert.Null(clone.playerAvatar);
        Assert.Empty(clone.GetComponentsInChildren<PhotonView>(true));
        // View 1003 still resolves to the local player's TTSVoice, because the clone carries no
        // PhotonView of its own.
        Assert.Same(local.GetComponentInChildren<TTSVoice>().GetComponent<PhotonView>(), PhotonView.Find(1003));
        Assert.Equal(Vector3.up * 1.8f, clone.transform.localPosition);
        Assert.Equal(("come here", 1f, 1f, 20f, AudioRolloffMode.Linear), (source.clip.name, source.spatialBlend, source.minDistance, source.maxDistance, source.rolloffMode));
        // Half a second of playback must pass without any logged exception.
        HostWorld.Run(0.5f);
        Assert.Equal(0, Level.Count(LogType.Exception));

        // Speaking again reuses the single clone instead of adding another.
        MimicTTSPlayback.Speak("again", 5, 3001);
        Assert.Single(mimic.GetComponentsInChildren<TTSVoice>(true));
        Assert.Equal(("again", 1), (source.clip.name, clone.voiceIndex));
    }

    [Fact]
    public void TtsLure_WithoutTemplateOnlyWarns_PlayerWithNothingCapturedGetsOnlyALogLine()
    {
        Level.Load(false);
        EnemyMimic mimic = HostWorld.AddMimic(3001, Vector3.zero);

        // With no TTSVoice anywhere to clone, the request only logs a warning.
        MimicTTSPlayback.Speak("hello", 0, 3001);
        Assert.True(Level.Logged("no TTSVoice template to clone"));

        Level.Local(Vector3.zero);
        // A player with nothing captured produces a log line and no lure of either kind.
        MimicVoiceCapture.RequestCaptureForMimic(1001, 3001);
        Assert.True(Level.Logged("no mic snippets OR TTS-chat lines captured yet"));
        Assert.Null(Lure(mimic));
        Assert.Null(mimic.GetComponentInChildren<TTSVoice>(true));
    }

    [Fact]
    public void DebugTriggers_InjectTheSyntheticSnippet_SpeakTheSeededLine_OrPlayCapturedVoice()
    {
        Level.Load(false);
        PlayerAvatar local = Level.Local(Vector3.zero);
        EnemyMimic mimic = HostWorld.AddMimic(3001, new Vector3(5f, 0f, 0f));

        // With nothing captured, the debug lure plays 96000 samples, which is two seconds at 48
        // kHz.
        mimic.DebugForceVoiceLure();
        Assert.Equal(96000, Lure(mimic).clip.samples);

        // The debug TTS lure speaks DebugLine without adding a snippet to the capture.
        mimic.DebugForceTTSLure();
        Assert.Equal(0, Level.Capture(local).SnippetCount);
        Assert.Equal(DebugLine, mimic.GetComponentInChildren<TTSVoice>(true).GetComponent<AudioSource>().clip.name);

        Talk(local, 125);
        // Once real talk exists, the debug lure plays the captured 120000-sample snippet instead.
        mimic.DebugForceVoiceLure();
        Assert.Equal(120000, Lure(mimic).clip.samples);
    }
}
