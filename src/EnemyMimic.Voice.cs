using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Voice mimicry. A component on every PlayerAvatar captures ~2.5s snippets of the local
/// player's microphone while they are talking (tap point: LocalVoiceFramed.PushDataAsync) and
/// the lines the local player speaks through TTS. On request, a random stored snippet is sent
/// in chunks to every client and played back from the Mimic's body; without snippets, a random
/// chat line is spoken by a TTS voice cloned onto the Mimic.
///
/// Playback: temp AudioClip (mono, RPC'd bytes) -> low-pass -> edge fade -> separate
/// AudioSource child of the Mimic GameObject on the player-voice mixer group ->
/// spatialBlend 1, maxDistance 20, linear rolloff.
/// </summary>
public class MimicVoiceCapture : MonoBehaviour
{
    // ~~ CAPTURE (player side) ~~
    internal static readonly List<MimicVoiceCapture> All = new List<MimicVoiceCapture>();

    // PhotonView ids of players that have produced a mic snippet or a TTS-chat line.
    internal static readonly HashSet<int> VoiceViablePlayers = new HashSet<int>();

    /// <summary>
    /// Oldest-first ring capped at MaxSnippets. Index 0 is dropped when a new snippet arrives at
    /// the cap.
    /// </summary>
    private readonly List<float[]> snippets = new List<float[]>(); // ~2.5s each
    /// <summary>
    /// Entries stay null until their chunk arrives. A full list with no nulls triggers reassembly.
    /// </summary>
    private readonly List<byte[]> rxChunks = new List<byte[]>(); // reassembly, index = chunkIndex
    private readonly List<string> chatLines = new List<string>(); // TTS-chat rung source (captured, not broadcast)
    private PlayerAvatar playerAvatar;
    private PhotonView view;
    private const int SampleRate = 48000;
    private const float SnippetSeconds = 2.5f;
    private const int MaxSnippets = 6;
    private float[] captureBuffer;
    private int capturePos;
    private bool capturing;
    private float recaptureCooldown;
    private int rxExpected;
    private int rxEnemyViewId;
    private const int MaxChatLines = 6;
    /// <summary>
    /// Once set, it is never cleared on this component. The registry itself is cleared on scene
    /// load.
    /// </summary>
    private bool reportedViable; // one-shot registry entry per player (snippet OR chat line)
    private const int ChunkSize = 8192;
    // Largest snippet is SnippetSeconds of 16-bit mono at SampleRate.
    private static readonly int MaxChunks = ((int)(SampleRate * SnippetSeconds) * 2 + ChunkSize - 1) / ChunkSize;

    void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        view = GetComponent<PhotonView>();
        // One instance is added per PlayerAvatar by the Awake postfix. OnDestroy removes it, so
        // All only holds live avatars.
        All.Add(this);
    }

    /// <summary>Finds the capture of the given player and hands a random stored snippet to the Mimic.</summary>
    internal static void RequestCaptureForMimic(int playerViewId, int enemyViewId)
    {
        foreach (var capture in All)
        {
            // Only the first matching capture is used. The lookup is by PhotonView id, not by list
            // position.
            if (capture != null && capture.view != null && capture.view.ViewID == playerViewId)
            {
                capture.BroadcastRandomSnippet(enemyViewId);
                return;
            }
        }
        Debug.LogWarning($"[MimicVoice] No capture instance found for player view {playerViewId}.");
    }

    void OnDestroy()
    {
        All.Remove(this);
    }

    void Update()
    {
        // Counts down in real frames whether or not anyone is talking. ProcessVoiceData only opens
        // a new buffer once it reaches zero.
        if (recaptureCooldown > 0f) recaptureCooldown -= Time.deltaTime;
    }

    /// <summary>
    /// In solo there is no ownership, so any capture with a view counts as local.
    /// </summary>
    internal bool IsLocalOwned =>
        view != null && (!SemiFunc.IsMultiplayer() || view.IsMine);

    internal int SnippetCount => snippets.Count;

    /// <summary>
    /// Debug trigger: synthesize a 2s "voice" (low pitched tone + harmonic + gentle amplitude
    /// wave) into the capture ring without any mic. Same downstream path as a real capture.
    /// </summary>
    internal void InjectDebugSnippet()
    {
        // Two seconds at 48 kHz is 96000 samples, shorter than a real 2.5 s capture. The chunk
        // count works out smaller accordingly.
        int n = SampleRate * 2;
        float[] s = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / SampleRate;
            float f0 = 180f + 40f * Mathf.Sin(t * 6f); // wobbly low pitch
            s[i] = 0.45f * (
                Mathf.Sin(2f * Mathf.PI * f0 * t) +
                0.4f * Mathf.Sin(2f * Mathf.PI * f0 * 2f * t)) *
                (0.6f + 0.4f * Mathf.Sin(t * 10f));
        }
        // Same oldest-first eviction as a real capture, so debug snippets share the MaxSnippets
        // cap.
        if (snippets.Count >= MaxSnippets) snippets.RemoveAt(0);
        snippets.Add(s);
        ReportViable();
        Debug.Log("[MimicVoice] DEBUG: injected a synthetic 2s voice snippet (no mic needed) - press the lure to hear it from the Mimic's body.");
    }

    /// <summary>
    /// Debug trigger for the TTS-chat lure rung: seeds a chat line directly and drops the voice
    /// ring so the next lure takes the TTS rung.
    /// </summary>
    internal void InjectDebugChatLine()
    {
        snippets.Clear(); // force the chat-only decision branch
        CaptureChatLine("hey, I found a bunch of loot back here - come help me carry it");
        Debug.Log("[MimicVoice] DEBUG: seeded a synthetic TTS-chat line + cleared the voice ring - press the lure to hear the Mimic SPEAK it (TTS fallback rung).");
    }

    internal PlayerAvatar PlayerAvatarRef => playerAvatar;
    internal int ChatLineCount => chatLines.Count;

    /// <summary>
    /// Called after TTSVoice.TTSSpeakNow for the local player only. Not networked - each client
    /// captures its own lines as plain text.
    /// </summary>
    internal void CaptureChatLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (chatLines.Count >= MaxChatLines) chatLines.RemoveAt(0);
        chatLines.Add(text);
        Debug.Log($"[MimicVoice] captured TTS-chat line #{chatLines.Count} of local player (\"{(text.Length > 40 ? text.Substring(0, 40) + "..." : text)}\").");
        ReportViable();
    }

    /// <summary>
    /// One-shot lure-viability announcement, shared by both rungs (mic snippet OR TTS-chat
    /// line - whichever the owning player produces first). Keyed by PhotonView id.
    /// </summary>
    private void ReportViable()
    {
        if (reportedViable || view == null) return;
        // Both rungs call this. The first capture of either kind reports, and later captures
        // return early on reportedViable.
        if (snippets.Count == 0 && chatLines.Count == 0) return; // not viable yet - retried on next capture of either type
        reportedViable = true;
        int viewId = view.ViewID;
        VoiceViablePlayers.Add(viewId);
        // The local add above covers solo. In multiplayer the RPC also reaches this client, and
        // the HashSet ignores the duplicate.
        if (SemiFunc.IsMultiplayer())
            view.RPC("VoiceViableRPC", RpcTarget.All, viewId);
    }

    [PunRPC]
    private void VoiceViableRPC(int playerViewId,
        PhotonMessageInfo info = default)
    {
        VoiceViablePlayers.Add(playerViewId);
    }

    /// <summary>Called from the Harmony prefix on LocalVoiceFramed.PushDataAsync with the raw 16-bit frame.</summary>
    internal void ProcessVoiceData(short[] voiceData)
    {
        if (!IsLocalOwned || playerAvatar == null || playerAvatar.voiceChat == null) return;
        // A snippet starts only on a talking frame. Once started, it keeps filling even across
        // silent frames until 2.5 s is collected.
        if (playerAvatar.voiceChat.isTalking && !capturing && recaptureCooldown <= 0f)
        {
            capturing = true;
            captureBuffer = new float[(int)(SampleRate * SnippetSeconds)];
            capturePos = 0;
        }
        if (!capturing) return;
        // A frame that overruns the buffer is truncated. The remainder is dropped, not carried
        // into the next snippet.
        int n = Mathf.Min(voiceData.Length, captureBuffer.Length - capturePos);
        // Scales int16 into [-1, 1). For example, -32768 maps to -1.0.
        for (int i = 0; i < n; i++) captureBuffer[capturePos + i] = voiceData[i] / 32768f;
        capturePos += n;
        if (capturePos >= captureBuffer.Length)
        {
            capturing = false;
            // The 8 s cooldown starts only after a full snippet, so an unfinished capture never
            // triggers it.
            recaptureCooldown = 8f; // don't spam-capture back to back utterances
            if (snippets.Count >= MaxSnippets) snippets.RemoveAt(0);
            // The buffer array is stored itself and captureBuffer is nulled, so the next capture
            // allocates a fresh array.
            snippets.Add(captureBuffer);
            captureBuffer = null;
            Debug.Log($"[MimicVoice] captured snippet #{snippets.Count} of local player voice ({SnippetSeconds:F1}s).");
            ReportViable();
        }
    }

    /// <summary>Hand a random stored snippet to the Mimic; falls back to a chat line when there is none.</summary>
    internal void BroadcastRandomSnippet(int enemyViewId)
    {
        if (snippets.Count == 0)
        {
            // TTS-chat rung: without a mic clip, the Mimic speaks one of the player's TTS lines.
            if (chatLines.Count > 0)
            {
                BroadcastRandomChatLine(enemyViewId);
                return;
            }
            Debug.Log("[MimicVoice] lure requested for this player but no mic snippets OR TTS-chat lines captured yet (normal in solo / before anyone talks or types).");
            return;
        }
        float[] pick = snippets[UnityEngine.Random.Range(0, snippets.Count)];
        // float32 -> int16 -> raw little-endian bytes for RPC transport
        byte[] bytes = new byte[pick.Length * 2];
        for (int i = 0; i < pick.Length; i++)
        {
            // Clamping before the ×32767 keeps the cast inside short range. For example, 1.2
            // becomes 32767, not a wrapped value.
            short s = (short)(Mathf.Clamp(pick[i], -1f, 1f) * 32767f);
            // Low byte first (little-endian), matching the decode in PlayOnMimic.
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        // Chunk it and reassemble on every receiver.
        int totalChunks = (bytes.Length + ChunkSize - 1) / ChunkSize;
        if (SemiFunc.IsMultiplayer())
        {
            // Paced, not burst: the reliable sends are spaced out over time.
            StartCoroutine(SendChunksPaced(bytes, totalChunks, ChunkSize, enemyViewId));
        }
        else
        {
            // Solo/offline: no PUN at all - chunk + reassemble loopback directly.
            for (int ci = 0; ci < totalChunks; ci++)
            {
                int len = Mathf.Min(ChunkSize, bytes.Length - ci * ChunkSize);
                var chunk = new byte[len];
                Array.Copy(bytes, ci * ChunkSize, chunk, 0, len);
                // Calls the RPC handler directly in order, so the same reassembly path runs
                // without the network.
                VoiceChunkRPC(chunk, ci, totalChunks, SampleRate, enemyViewId, default);
            }
            Debug.Log($"[MimicVoice] broadcast snippet in {totalChunks} chunk(s) for Mimic view {enemyViewId} (solo, inline).");
        }
    }

    /// <summary>Send the chunks with a 0.09s pause after every second one.</summary>
    private IEnumerator SendChunksPaced(byte[] bytes, int total, int chunkSize, int enemyViewId)
    {
        for (int ci = 0; ci < total; ci++)
        {
            int len = Mathf.Min(chunkSize, bytes.Length - ci * chunkSize);
            var chunk = new byte[len];
            Array.Copy(bytes, ci * chunkSize, chunk, 0, len);
            // The avatar can be destroyed mid-coroutine. The send stops and receivers keep an
            // incomplete set until the next chunk 0.
            if (view == null) yield break;
            view.RPC("VoiceChunkRPC", RpcTarget.All, chunk, ci, total, SampleRate, enemyViewId);
            // Pauses after odd indices, so chunks go out in pairs. 30 chunks take about 15 × 0.09
            // s ≈ 1.35 s.
            if ((ci & 1) == 1) yield return new WaitForSecondsRealtime(0.09f);
        }
        Debug.Log($"[MimicVoice] broadcast snippet in {total} paced chunk(s) for Mimic view {enemyViewId}.");
    }

    /// <summary>
    /// TTS-chat rung broadcast: one small string RPC (no chunking, no pacing).
    /// </summary>
    private void BroadcastRandomChatLine(int enemyViewId)
    {
        if (chatLines.Count == 0) return;
        string pick = chatLines[UnityEngine.Random.Range(0, chatLines.Count)];
        // Always 0 here. Speak clamps the index to 0..1.
        int voiceIndex = 0;
        if (SemiFunc.IsMultiplayer())
            view.RPC("TTSChatRPC", RpcTarget.All, pick, voiceIndex, enemyViewId);
        else
            TTSChatRPC(pick, voiceIndex, enemyViewId, default);
        Debug.Log($"[MimicVoice] broadcast TTS-chat line for Mimic view {enemyViewId}: {(pick.Length > 40 ? pick.Substring(0, 40) : pick)}");
    }

    [PunRPC]
    private void TTSChatRPC(string text, int voiceIndex, int enemyViewId,
        PhotonMessageInfo info = default)
    {
        // Only RPCs sent through this avatar's owner view are accepted in multiplayer.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.OwnerOnlyRPC(info, view)) return;
        MimicTTSPlayback.Speak(text, voiceIndex, enemyViewId);
    }

    [PunRPC]
    private void VoiceChunkRPC(byte[] chunk, int chunkIndex, int totalChunks, int sampleRate, int enemyViewId,
        PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.OwnerOnlyRPC(info, view)) return;
        // Chunks larger than ChunkSize or with a negative index are dropped before they touch the
        // reassembly list.
        if (chunk == null || chunk.Length > ChunkSize || chunkIndex < 0) return;
        if (chunkIndex == 0)
        {
            // Chunk 0 starts a new transfer and discards any partial one. An out-of-range count
            // clears the state, and later chunks then fail the rxExpected check.
            if (totalChunks <= 0 || totalChunks > MaxChunks)
            {
                rxChunks.Clear();
                rxExpected = 0;
                return;
            }
            rxChunks.Clear();
            rxExpected = totalChunks;
            rxEnemyViewId = enemyViewId;
        }
        // Only indices below the announced count are stored. Chunks that arrive before their chunk
        // 0 are discarded.
        if (chunkIndex >= rxExpected) return;
        while (rxChunks.Count <= chunkIndex) rxChunks.Add(null);
        rxChunks[chunkIndex] = chunk;
        // Completion needs every index present. Arrival order does not matter once chunk 0 has set
        // rxExpected.
        if (rxChunks.Count < rxExpected) return;
        foreach (var c in rxChunks) if (c == null) return; // gap - wait
        int total = 0;
        foreach (var c in rxChunks) total += c.Length;
        var bytes = new byte[total];
        int pos = 0;
        foreach (var c in rxChunks) { Array.Copy(c, 0, bytes, pos, c.Length); pos += c.Length; }
        rxChunks.Clear();
        // The Mimic id is taken from chunk 0, not from the last chunk's argument.
        MimicVoicePlayback.PlayOnMimic(bytes, sampleRate, rxEnemyViewId, playerAvatar);
    }
}

public static class MimicVoicePlayback
{
    /// <summary>Used when the Mimic's PhotonView can't be found (solo/offline).</summary>
    public static GameObject SoloFallbackMimic;

    public static void PlayOnMimic(byte[] audioData, int sampleRate, int enemyViewId, PlayerAvatar anyAvatarForMixer)
    {
        var pv = PhotonView.Find(enemyViewId);
        // An unknown view id falls back to the solo Mimic reference, whether or not the game is
        // offline.
        GameObject mimic = pv != null ? pv.gameObject : SoloFallbackMimic;
        if (mimic == null)
        {
            Debug.LogWarning($"[MimicVoice] playback: Mimic view {enemyViewId} not found and no solo fallback - dropping snippet.");
            return;
        }

        // An odd trailing byte is ignored by the integer division.
        int sampleCount = audioData.Length / 2;
        float[] f = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
            f[i] = (short)(audioData[i * 2] | (audioData[i * 2 + 1] << 8)) / 32768f;

        // With a 4500 Hz cutoff at 48 kHz: rc ≈ 3.54e-5 s, dt ≈ 2.08e-5 s, so a ≈ 0.37 per sample.
        f = LowPass(f, 4500f, sampleRate);
        // 0.02 s is 960 samples at 48 kHz. This ramps both ends from silence to avoid clicks.
        EdgeFade(f, (int)(sampleRate * 0.02f));

        // A new clip is created on every lure. The old clip is destroyed where the source lets
        // go of it.
        AudioClip clip = AudioClip.Create("MimicVoiceLure", f.Length, 1, sampleRate, false);
        clip.SetData(f, 0);

        // Separate emitter on the Mimic (lifetime owned by the Mimic GameObject)
        Transform t = mimic.transform.Find("MimicVoiceSource");
        // The emitter child is reused by name, so repeated lures restart one source instead of
        // stacking several.
        if (t == null)
        {
            var go = new GameObject("MimicVoiceSource");
            go.transform.SetParent(mimic.transform, false);
            t = go.transform;
        }
        AudioSource src = t.GetComponent<AudioSource>();
        if (src == null) src = t.gameObject.AddComponent<AudioSource>();

        if (src.clip != null) UnityEngine.Object.Destroy(src.clip);
        src.clip = clip;
        src.volume = 0.9f;
        src.spatialBlend = 1f;
        src.dopplerLevel = 0.5f;
        src.minDistance = 1f;
        src.maxDistance = 20f;
        src.rolloffMode = AudioRolloffMode.Linear;
        if (anyAvatarForMixer != null && anyAvatarForMixer.voiceChat != null && anyAvatarForMixer.voiceChat.mixerMicrophoneSound != null)
            src.outputAudioMixerGroup = anyAvatarForMixer.voiceChat.mixerMicrophoneSound; // player-voice mixer group

        src.Play();
        Debug.Log($"[MimicVoice] playing {(float)f.Length / sampleRate:F1}s lure from Mimic view {enemyViewId}.");
    }

    // RC low-pass.
    private static float[] LowPass(float[] input, float cutoff, int sampleRate)
    {
        float rc = 1f / (2f * Mathf.PI * cutoff);
        float dt = 1f / sampleRate;
        float a = dt / (rc + dt);
        var output = new float[input.Length];
        float prev = 0f;
        for (int i = 0; i < input.Length; i++)
        {
            // One-pole smoothing that starts from 0, so the first samples also ramp in.
            prev = prev + a * (input[i] - prev);
            output[i] = prev;
        }
        return output;
    }

    private static void EdgeFade(float[] data, int fadeSamples)
    {
        for (int i = 0; i < fadeSamples && i < data.Length; i++)
        {
            // Gain runs from 0 at the outer sample toward 1 at fadeSamples from each edge.
            float gain = (float)i / fadeSamples;
            data[i] *= gain;
            data[data.Length - 1 - i] *= gain;
        }
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
internal static class MimicVoice_PlayerAvatarAwakePatch
{
    static void Postfix(PlayerAvatar __instance)
    {
        // Guards against adding a second capture when Awake runs more than once on the same
        // object.
        if (__instance.GetComponent<MimicVoiceCapture>() == null)
            __instance.gameObject.AddComponent<MimicVoiceCapture>();
    }
}

[HarmonyPatch(typeof(Photon.Voice.LocalVoiceFramed<short>), "PushDataAsync")]
internal static class MimicVoice_PushDataPatch
{
    static void Prefix(short[] buf)
    {
        // Only the first locally owned capture receives the frame.
        foreach (var capture in MimicVoiceCapture.All)
        {
            if (capture != null && capture.IsLocalOwned)
            {
                capture.ProcessVoiceData(buf);
                break;
            }
        }
    }
}

/// <summary>
/// TTS-chat rung capture hook: after TTSVoice.TTSSpeakNow, the line is captured as plain text
/// by the local player's capture component. Postfix-only, never skips the original.
/// </summary>
[HarmonyPatch(typeof(TTSVoice), "TTSSpeakNow")]
internal static class MimicVoice_TTSCapturePatch
{
    static void Postfix(TTSVoice __instance, string text)
    {
        if (__instance == null || __instance.playerAvatar == null) return;
        if (string.IsNullOrWhiteSpace(text)) return;
        foreach (var capture in MimicVoiceCapture.All)
        {
            // Matches the TTSVoice's own avatar, so only lines spoken by the local player are
            // stored.
            if (capture != null && capture.IsLocalOwned && capture.PlayerAvatarRef == __instance.playerAvatar)
            {
                capture.CaptureChatLine(text);
                break;
            }
        }
    }
}

/// <summary>
/// TTS-chat rung playback: a player's TTSVoice object is cloned once per Mimic as a child of the
/// Mimic's body (its PhotonViews stripped, its avatar link cleared) and speaks the line with
/// TTSSpeakNow.
/// </summary>
public static class MimicTTSPlayback
{
    // Entries key on the Mimic's view id, which is not stable across rooms.
    public static void ClearRunStatics()
    {
        // A stale entry could otherwise map a reused id to another Mimic's clone.
        perMimic.Clear();
    }

    /// <summary>
    /// One clone per Mimic instance, so repeated triggers just call TTSSpeakNow again instead of
    /// re-instantiating the voice setup.
    /// </summary>
    public static void Speak(string text, int voiceIndex, int enemyViewId)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var pv = PhotonView.Find(enemyViewId);
        GameObject mimic = pv != null ? pv.gameObject : MimicVoicePlayback.SoloFallbackMimic;
        if (mimic == null)
        {
            Debug.LogWarning($"[MimicVoice] TTS-chat: Mimic view {enemyViewId} not found and no solo fallback.");
            return;
        }
        TTSVoice instance = GetOrCreate(mimic, enemyViewId);
        if (instance == null)
        {
            Debug.LogWarning("[MimicVoice] TTS-chat: no TTSVoice template to clone (no live player TTSVoice found).");
            return;
        }
        // Keeps the index within the first two voices, whatever value arrives over the RPC.
        instance.setVoice(Mathf.Clamp(voiceIndex, 0, 1));
        instance.TTSSpeakNow(text, false);
        Debug.Log($"[MimicVoice] Mimic speaking TTS-chat line from its body (view {enemyViewId}): \"{(text.Length > 40 ? text.Substring(0, 40) + "..." : text)}\".");
    }

    private static readonly Dictionary<int, TTSVoice> perMimic = new Dictionary<int, TTSVoice>();

    private static TTSVoice GetOrCreate(GameObject mimic, int enemyViewId)
    {
        // A destroyed clone compares equal to null under Unity, so it falls through and is
        // rebuilt.
        if (perMimic.TryGetValue(enemyViewId, out var cached) && cached != null)
            return cached;

        // Template = any player's own TTSVoice with a populated voice table.
        TTSVoice template = null;
        // Scans the whole scene, but only on the first lure per Mimic or after the cached clone is
        // gone.
        var all = UnityEngine.Object.FindObjectsOfType<TTSVoice>();
        foreach (var tv in all)
        {
            if (tv == null || tv.playerAvatar == null) continue;
            if (tv.voices == null || tv.voices.Length == 0) continue;
            template = tv;
            break;
        }
        if (template == null)
        {
            // Relaxed fallback: any TTSVoice with a populated voice array, avatar link ignored.
            Debug.LogWarning($"[MimicVoice] TTS template scan: {all.Length} TTSVoice object(s) in scene.");
            foreach (var tv in all)
            {
                if (tv == null) continue;
                Debug.LogWarning($"[MimicVoice]   TTSVoice on '{tv.gameObject.name}': playerAvatar={(tv.playerAvatar != null)}, voices={(tv.voices != null ? tv.voices.Length : -1)}");
            }
            foreach (var tv in all)
            {
                if (tv == null) continue;
                if (tv.voices == null || tv.voices.Length == 0) continue;
                template = tv;
                break;
            }
            if (template == null) return null;
            Debug.Log("[MimicVoice] TTS template: relaxed match (voices-only, playerAvatar ignored) succeeded.");
        }

        // The clone copies the player's TTS setup, including its voice table, as a child of the
        // Mimic.
        // It is built under an inactive holder, so its PhotonViews never wake with the player's
        // view IDs, and moves to the Mimic once they are stripped.
        var holder = new GameObject("MimicTTSHolder");
        holder.SetActive(false);
        GameObject host = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
        host.transform.localPosition = Vector3.up * 1.8f; // a mouth-height voice source, child of the body
        // The clone inherited the template's PhotonViews - strip all of them.
        foreach (var clonedView in host.GetComponentsInChildren<PhotonView>(true))
            UnityEngine.Object.DestroyImmediate(clonedView);
        host.transform.SetParent(mimic.transform, false);
        UnityEngine.Object.Destroy(holder);
        var cloned = host.GetComponent<TTSVoice>();
        if (cloned == null) cloned = host.GetComponentInChildren<TTSVoice>(true);
        if (cloned == null) { UnityEngine.Object.Destroy(host); return null; }
        // A null avatar makes the Update guard skip this instance's TTSVoice.Update.
        cloned.playerAvatar = null;
        // Set 3D volume/rolloff explicitly on the cloned source.
        var src = cloned.GetComponent<AudioSource>();
        if (src != null)
        {
            src.spatialBlend = 1f;
            src.minDistance = 1f;
            src.maxDistance = 20f;
            src.rolloffMode = AudioRolloffMode.Linear;
        }
        // Keyed by the Mimic's view id. The plugin clears it on every scene load.
        perMimic[enemyViewId] = cloned;
        return cloned;
    }
}

[HarmonyPatch(typeof(TTSVoice), "Update")]
internal static class MimicVoice_TTSUpdateGuard
{
    // Skip TTSVoice.Update on instances without an avatar (the cloned instances).
    static bool Prefix(TTSVoice __instance)
    {
        // Returning false skips the original Update. A null instance is passed through unchanged.
        return __instance == null || __instance.playerAvatar != null;
    }
}
