/*
 * Checks a worn suit's face: blinking on blend shape 0, a mouth on blend shapes 1 and 2 that
 * follows the speaker's voice, and a head and eyes that turn toward a nearby player. Each test
 * starts a round, dresses a player with Wear, and changes player, voice or audio state. It then
 * advances the clock with Time.RunFrame or Host.Run and reads blend-shape weights or bone
 * rotations off replacementModel or replacementDeadBody. HeadYaw turns the head bone's facing into
 * a signed angle, so the gaze tests can check both the side the head turns to and how far.
 */
using System;
using System.Collections.Generic;
using EndfieldSuits.Example;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace EndfieldSuits.Tests {
    public sealed class FaceTests : World {
        [Fact]
        public void BlinksEveryFewSecondsAndADeadBodyKeepsItsEyesShut() {
            StartRound();
            BodyReplacementBase theirs = Wear(Round.Other, "Perlica");
            SkinnedMeshRenderer face = theirs.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var starts = new List<float>();
            float peak = 0f, last = 0f, closedFor = 0f, reopened = 0f;
            // The loop runs at most 13 s of 60 fps frames and stops once two blinks have begun. A
            // start is a frame whose weight is above 0 after a frame at 0, so starts[0] and
            // starts[1] are the first and second blinks.
            for (int frame = 0; frame < 13 * 60 && starts.Count < 2; frame++) {
                Time.RunFrame(1f / 60f);
                float weight = face.GetBlendShapeWeight(0);
                if (weight > 0f && last == 0f) starts.Add(Time.time);
                // This only updates during the first blink. On the frame the second blink begins,
                // starts.Count is already 2 here, so peak and closedFor describe the first blink
                // alone.
                if (weight > 0f && starts.Count == 1) (peak, closedFor) = (Math.Max(peak, weight), Time.time - starts[0]);
                // The loop ends right after the second start, so reopened holds the frame on which
                // the first blink ended.
                if (weight == 0f && last > 0f) reopened = Time.time;
                last = weight;
            }
            Assert.Equal(100f, peak);
            // closedFor runs from the first to the last nonzero frame of the first blink, not up
            // to the frame where it reads 0 again.
            Assert.InRange(closedFor, 0f, 0.195f);
            // The next blink is due 2.3 to 6 s after the eyes reopen, and starts on the frame after that.
            Assert.InRange(starts[1] - reopened, 2.3f, 6f + 1f / 60f);

            // For 7 s, longer than the 6 s upper bound on the gap between blinks, the dead body's
            // blink shape must stay at 100 on every frame.
            Round.Other.isPlayerDead = true;
            for (int frame = 0; frame < 7 * 60; frame++) {
                Time.RunFrame(1f / 60f);
                Assert.Equal(100f, theirs.replacementDeadBody.GetComponentInChildren<SkinnedMeshRenderer>(true).GetBlendShapeWeight(0));
            }
        }

        [Fact]
        public void TheMouthTalksWithTheVoice() {
            StartRound();
            BodyReplacementBase theirs = Wear(Round.Other, "Perlica");
            Round.Other.voicePlayerState.IsSpeaking = true;
            Round.Other.voicePlayerState.Amplitude = 0.22f;
            // A full second lets the mouth settle; Mouth adds shapes 1 and 2, so at an amplitude
            // of 0.22 their sum must sit in 99.5 to 100.
            Host.Run(1f);
            Assert.InRange(Mouth(theirs.replacementModel), 99.5f, 100f);
            Round.Other.voicePlayerState.IsSpeaking = false;
            Host.Run(1f);
            Assert.Equal(0f, Mouth(theirs.replacementModel));

            // IsSpeaking stays true, so a closed mouth here comes from death alone, on both the
            // live model and the dead body.
            Round.Other.voicePlayerState.IsSpeaking = true;
            Round.Other.isPlayerDead = true;
            Host.Run(1f);
            Assert.Equal(0f, Mouth(theirs.replacementModel));
            Assert.Equal(0f, Mouth(theirs.replacementDeadBody));
        }

        [Theory]
        [InlineData("heard", true)]
        [InlineData("quiet", false)]
        [InlineData("muted by the listener", false)]
        [InlineData("volume 0", false)]
        [InlineData("-70 dB", false)]
        [InlineData("at max distance", false)]
        [InlineData("2D past max distance", true)]
        [InlineData("custom rolloff at 0", false)]
        [InlineData("custom rolloff audible", true)]
        [InlineData("own voice in third person", true)]
        [InlineData("own voice muted", false)]
        [InlineData("own voice in first person", false)]
        public void OnlyAVoiceThatIsHeardOpensTheMouth(string rule, bool opens) {
            StartRound();
            // Rules starting with "own" make the local player the speaker; every other rule uses
            // the other player.
            bool own = rule.StartsWith("own");
            PlayerControllerB speaker = own ? Round.Local : Round.Other;
            BodyReplacementBase replacement = Wear(speaker, "Perlica");
            speaker.voicePlayerState.IsSpeaking = true;
            speaker.voicePlayerState.Amplitude = rule == "quiet" ? 0.004f : 0.1f;
            // This is always the other player's source, so the distance and rolloff rules act on
            // the other player's voice. The "own" rules act through Comms muting or the camera
            // instead.
            AudioSource voice = Round.Other.currentVoiceChatAudioSource;
            switch (rule) {
                case "muted by the listener": Round.Other.voicePlayerState.IsLocallyMuted = true; break;
                case "volume 0": Round.Other.voicePlayerState.Volume = 0f; break;
                case "-70 dB": SoundManager.Instance.playerVoiceVolumes[1] = -70f; break;
                case "at max distance": voice.maxDistance = Vector3.Distance(voice.transform.position, Round.Local.activeAudioListener.transform.position); break;
                // With a spatialBlend of 0.5, standing past a maxDistance of 1 still lets the
                // voice be heard, so the mouth opens.
                case "2D past max distance": (voice.maxDistance, voice.spatialBlend) = (1f, 0.5f); break;
                case "own voice muted": Round.Comms.IsMuted = true; break;
            }
            if (rule.StartsWith("custom")) {
                voice.rolloffMode = AudioRolloffMode.Custom;
                // The listener stands 2.16 of 50 away, 0.043 along the curve: silent past 0.04, half heard before 0.1.
                voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(rule.EndsWith("0") ? 0.04f : 0.1f, 0f)));
            }
            // The local player sees its own model only in third person.
            Round.Local.gameplayCamera.enabled = rule == "own voice in first person";
            Host.Run(0.5f);
            // A mouth counts as open when shapes 1 and 2 add up to more than 1.
            Assert.Equal(opens, Mouth(replacement.replacementModel) > 1f);
        }

        // Signed yaw of the wearer's head from its body, positive to its right.
        private static float HeadYaw(BodyReplacementBase replacement) {
            // Zeroing y drops the head's pitch. Vector3.Angle is unsigned, 0 to 180, so the sign
            // comes from the y of the cross product with the model's forward.
            Transform model = replacement.replacementModel.transform;
            Vector3 head = model.FindBone("spine.004").forward;
            return Vector3.Angle(new Vector3(head.x, 0f, head.z), model.forward) * Math.Sign(Vector3.Cross(model.forward, head).y);
        }

        [Fact]
        public void TheHeadTurnsTowardTheNearestPlayerInFront() {
            StartRound();
            // The local player wears a suit too, so Host.Eyes can give the point the other model
            // should look at.
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi"), theirs = Wear(Round.Other, "Perlica");
            Host.Run(1f);
            Vector3 toLocal = Host.Eyes(mine) - Host.Eyes(theirs);
            Assert.InRange(HeadYaw(theirs), 20f, 25f);
            // The head turns only 20 to 25 degrees, yet the left eye bone must point within 3
            // degrees of the local player's eyes.
            Assert.InRange(Vector3.Angle(theirs.replacementModel.transform.FindBone("eyeLfJoint").forward, toLocal), 0f, 3f);
        }

        [Theory]
        [InlineData("behind", 0, 1)]
        [InlineData("beyond 20 units", 0, 1)]
        [InlineData("dead", 0, 1)]
        [InlineData("not controlled", 0, 1)]
        [InlineData("standing still", 0, 7)]
        [InlineData("moving", 1, 7)]
        [InlineData("crouching", 1, 7)]
        [InlineData("emoting", 1, 7)]
        [InlineData("wearer sprinting", 0, 1)]
        [InlineData("tie with a lower client id", -1, 1)]
        public void GazeFollowsTargetAndAttention(string rule, int side, int seconds) {
            StartRound();
            PlayerControllerB local = Round.Local;
            BodyReplacementBase theirs = Wear(Round.Other, "Perlica");
            switch (rule) {
                case "behind": local.transform.position = new Vector3(0.8f, 0f, 4f); break;
                case "beyond 20 units": local.transform.position = new Vector3(0f, 0f, -20f); break;
                case "dead": local.isPlayerDead = true; break;
                case "not controlled": local.isPlayerControlled = false; break;
                case "crouching": local.isCrouching = true; break;
                case "emoting": local.performingEmote = true; break;
                case "wearer sprinting": Round.Other.isSprinting = true; break;
                case "tie with a lower client id":
                    // A third player as far off on the other side, with a lower id than the local player's.
                    Round.AddPlayer(new Vector3(1.6f, 0f, 0f), 0f).playerClientId = 0;
                    // With both candidates as near, the one with the lower client id wins, so the
                    // head turns to the negative side, toward the added player.
                    local.playerClientId = 5;
                    break;
            }
            // Attention lapses after 5 s unless the target moves, crouches or emotes.
            for (int second = 0; second < seconds; second++) {
                // Each second the target moves 0.05 units, which keeps attention from lapsing
                // through the 7 s run.
                if (rule == "moving") local.transform.position += new Vector3(0f, 0f, -0.05f);
                Host.Run(1f);
            }
            // Multiplying by side lets one range check a turn to either side.
            if (side == 0) Assert.InRange(HeadYaw(theirs), -0.5f, 0.5f);
            else Assert.InRange(HeadYaw(theirs) * side, 15f, 40f);
        }

        [Fact]
        public void GazeIsPutBackInFirstPersonAndWhenDead() {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi");
            Round.Local.gameplayCamera.enabled = false;
            Host.Run(1f);
            // With the local camera disabled the player is in third person, so its own head turns
            // 15 to 25 degrees.
            Assert.InRange(HeadYaw(mine), 15f, 25f);
            Round.Local.gameplayCamera.enabled = true;
            Time.RunFrame(1f / 60f);
            // One frame in first person is enough to put the model's head bone back to the stock
            // rig's rotation.
            Assert.True(mine.replacementModel.transform.FindBone("spine.004").rotation == Round.Local.thisPlayerBody.FindBone("spine.004").rotation);
            Round.Local.gameplayCamera.enabled = false;
            Host.Run(1f);
            Round.Local.isPlayerDead = true;
            Time.RunFrame(1f / 60f);
            // The camera goes back to third person and the head turns again for a second; then
            // death alone puts the head back within a frame.
            Assert.True(mine.replacementModel.transform.FindBone("spine.004").rotation == Round.Local.thisPlayerBody.FindBone("spine.004").rotation);
        }
    }
}
