/*
 * Checks the local player's first-person view with a suit on: a camera height taken from the
 * model's eyes, interaction rays starting there, held items drawn in the model's hands, a
 * first-person hand fitted to the stock hand for some items, and limits on finger joints. Tests
 * that need the rendered pose register a callback with WhileRendering. The callback runs as a
 * camera begins rendering, after the plugin's handlers, and records poses there. The tests then
 * compare those poses with what the frame leaves once rendering is done.
 */
using System.Text.RegularExpressions;
using EndfieldSuits.Example;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace EndfieldSuits.Tests {
    public sealed class FirstPersonTests : World {
        /// <summary>
        /// The local camera position the tests write before a frame. The suit is expected to move
        /// the camera off it each frame, and to leave it there where the eye height does not apply.
        /// </summary>
        private static readonly Vector3 StockCamera = new Vector3(0f, 1.6f, 0f);

        [Fact]
        public void TheCameraSitsAtTheModelsEyeHeight() {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi");
            Wear(Round.Other, "Perlica");
            Transform camera = Round.Local.gameplayCamera.transform;
            // Wear already ran one frame, so the camera is at the model's eye height to 4 decimals
            // right away.
            Assert.Equal(Host.Eyes(mine).y, camera.position.y, 4);
            Close(Round.Local.playerModelArmsMetarig.position, mine.replacementViewModel.transform.position);
            // Only the local player's camera is moved; the other wearer's camera keeps its own
            // position.
            Close(new Vector3(0.8f, 1.6f, 2f), Round.Other.gameplayCamera.transform.position);

            // A camera that the game moved is not put back, and the eye height is eased toward from there.
            camera.localPosition = new Vector3(0f, 1.8f, 0f);
            Time.RunFrame(1f / 60f);
            // After one frame from 1.8, the camera has moved down at least 0.116 but is still at
            // least 0.1 above the eyes, so the height is eased rather than set.
            Assert.InRange(camera.position.y, Host.Eyes(mine).y + 0.1f, 1.8f - 0.116f);
            Host.Run(1f);
            // One second later it has reached the eye height to 3 decimals.
            Assert.Equal(Host.Eyes(mine).y, camera.position.y, 3);

            // Otherwise it is put back at the next frame, and not moved again where the eye height does not apply.
            camera.localPosition = StockCamera;
            foreach (string rule in new[] { "third person", "special interaction", "free camera", "dead" }) {
                // The first frame shows the camera was moved from StockCamera; the second, after
                // the state change, shows it back at StockCamera.
                Time.RunFrame(1f / 60f);
                Assert.True(camera.localPosition != StockCamera);
                Round.Local.gameplayCamera.enabled = rule != "third person";
                Round.Local.inSpecialInteractAnimation = rule == "special interaction";
                Round.Local.isFreeCamera = rule == "free camera";
                Round.Local.isPlayerDead = rule == "dead";
                Time.RunFrame(1f / 60f);
                Close(StockCamera, camera.localPosition);
                (Round.Local.gameplayCamera.enabled, Round.Local.inSpecialInteractAnimation, Round.Local.isFreeCamera) = (true, false, false);
            }
        }

        [Fact]
        public void InteractionRaysStartAtTheEyes() {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi");
            Wear(Round.Other, "Perlica");
            Transform camera = Round.Local.gameplayCamera.transform;
            // The game puts its camera back before its interaction checks.
            camera.localPosition = StockCamera;
            Round.Local.SetHoverTipAndCurrentInteractTrigger();
            // The expected origin has x and z of 0 and the model's eye height, for both the hover
            // check and the grab.
            Close(new Vector3(0f, Host.Eyes(mine).y, 0f), Round.Local.interactRay.origin);
            Round.Local.BeginGrabObject();
            Close(new Vector3(0f, Host.Eyes(mine).y, 0f), Round.Local.interactRay.origin);
            Round.Other.BeginGrabObject();
            // The other wearer's grab ray starts at its own camera, so only the local player's
            // rays are raised.
            Close(Round.Other.gameplayCamera.transform.position, Round.Other.interactRay.origin);

            // After switching to the default suit, the ray starts at the camera again.
            ModelReplacementAPI.SetPlayerSuit(Round.Local, "Default");
            Time.RunFrame(1f / 60f);
            Round.Local.SetHoverTipAndCurrentInteractTrigger();
            Close(camera.position, Round.Local.interactRay.origin);
        }

        [Theory]
        [InlineData("another wearer", false)]
        [InlineData("another wearer", true)]
        [InlineData("first person", false)]
        [InlineData("the local wearer in third person", false)]
        public void HeldItemsSitInTheModelsHands(string view, bool twoHanded) {
            StartRound();
            bool firstPerson = view == "first person";
            // Only "another wearer" dresses the other player; the other two views dress the local
            // player.
            PlayerControllerB player = view == "another wearer" ? Round.Other : Round.Local;
            BodyReplacementBase replacement = Wear(player, "Zhuang Fangyi");
            GrabbableObject item = Round.Hold<GrabbableObject>(player, "Key", twoHanded);
            Round.Local.gameplayCamera.enabled = firstPerson;
            Round.Other.gameplayCamera.enabled = !firstPerson;
            Pose rendered = default, expected = default;
            WhileRendering(() => {
                rendered = new Pose(item.transform.position, item.transform.rotation);
                Transform stock = firstPerson ? player.playerModelArmsMetarig : player.thisPlayerBody;
                Transform model = (firstPerson ? replacement.replacementViewModel : replacement.replacementModel).transform;
                // Shift is how far the model's palm for a hand bone sits from the stock palm, in
                // world space.
                Vector3 Shift(string hand) => Host.Palm(model.FindBone(hand)) - Host.Palm(stock.FindBone(hand));
                // The local player's third-person body holds its item at serverItemHolder.
                Transform holder = view == "the local wearer in third person" ? player.serverItemHolder : item.parentObject;
                // The expected position is where the game puts the item, moved by the right palm's
                // shift, or by the mean of both palm shifts when held two-handed. The rotation
                // stays the holder's rotation with the item's rotationOffset, so only position is
                // changed.
                expected = new Pose(holder.position + holder.rotation * item.itemProperties.positionOffset +
                    (twoHanded ? (Shift("hand.R") + Shift("hand.L")) * 0.5f : Shift("hand.R")), holder.rotation * Quaternion.Euler(item.itemProperties.rotationOffset));
            });
            Time.RunFrame(1f / 60f);
            Close(expected.position, rendered.position);
            Assert.True(expected.rotation == rendered.rotation);
            // Once the frame has rendered, the item is back where the game put it.
            Close(item.parentObject.position + item.parentObject.rotation * item.itemProperties.positionOffset, item.transform.position);
        }

        [Fact]
        public void SomeItemsAreLeftWhereTheGamePutsThem() {
            StartRound();
            Wear(Round.Other, "Perlica");
            Round.Other.gameplayCamera.enabled = true;
            // A jetpack, belt bag, zap gun, maneater and a pocketed key. Each is held in turn and
            // must render within 1e-6 of where the game put it.
            var items = new GrabbableObject[] { Round.Hold<JetpackItem>(Round.Other, "Jetpack"), Round.Hold<BeltBagItem>(Round.Other, "Belt bag"),
                Round.Hold<PatcherTool>(Round.Other, "Zap gun"), Round.Hold<CaveDwellerPhysicsProp>(Round.Other, "Maneater"), Round.Hold<GrabbableObject>(Round.Other, "Key") };
            items[4].isPocketed = true;
            Vector3 rendered = default;
            WhileRendering(() => rendered = Round.Other.currentlyHeldObjectServer.transform.position);
            foreach (GrabbableObject item in items) {
                Round.Other.currentlyHeldObjectServer = item;
                Time.RunFrame(1f / 60f);
                Close(item.transform.position, rendered, 1e-6f);
            }
        }

        [Theory]
        [InlineData("Zhuang Fangyi", "Flashlight", 25f)]
        [InlineData("Endministrator", "Pro-flashlight", 30f)]
        [InlineData("Perlica", "Flashlight", 0f)]
        [InlineData("Endministrator", "Shovel", 0f)]
        public void TheFirstPersonHandIsFittedToTheStockHand(string suit, string itemName, float sleeveClearance) {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, suit);
            GrabbableObject item = itemName == "Shovel" ? Round.Hold<Shovel>(Round.Local, itemName, twoHanded: true) : Round.Hold<FlashlightItem>(Round.Local, itemName);
            Vector3 rendered = default;
            WhileRendering(() => rendered = item.transform.position);
            Time.RunFrame(1f / 60f);
            Transform arms = mine.replacementViewModel.transform, stock = Round.Local.playerModelArmsMetarig, camera = Round.Local.gameplayCamera.transform;
            // The shovel is two-handed, so both palms are matched; the flashlights match only the
            // right palm.
            foreach (string hand in itemName == "Shovel" ? new[] { "hand.R", "hand.L" } : new[] { "hand.R" })
                Close(Host.Palm(stock.FindBone(hand)), Host.Palm(arms.FindBone(hand)));
            // The upper arm must differ from the stock by the angle of this rotation, to one
            // decimal. For 25 that is a turn of -25 degrees about the camera's up combined with
            // 12.5 degrees about its forward. With 0 the angle is 0, so the arm matches the stock.
            Quaternion clearance = Quaternion.AngleAxis(-sleeveClearance, camera.up) * Quaternion.AngleAxis(sleeveClearance * 0.5f, camera.forward);
            Assert.Equal(Quaternion.Angle(Quaternion.identity, clearance),
                Quaternion.Angle(stock.FindBone("arm.R_upper").rotation, arms.FindBone("arm.R_upper").rotation), 1);
            // The fitted item keeps its own pose.
            Close(item.transform.position, rendered, 1e-6f);

            // Other items are not fitted, and the fit is undone at the next frame.
            Round.Hold<FlashlightItem>(Round.Local, "Laser pointer");
            Time.RunFrame(1f / 60f);
            // The laser pointer is also a FlashlightItem, but after a frame holding it the right
            // palm is more than 0.01 from the stock palm.
            Assert.True(Vector3.Distance(Host.Palm(stock.FindBone("hand.R")), Host.Palm(arms.FindBone("hand.R"))) > 0.01f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ZhuangFangyisFingersStayWithinTheirLimits(bool holdingAFlashlight) {
            StartRound();
            BodyReplacementBase mine = Wear(Round.Local, "Zhuang Fangyi");
            if (holdingAFlashlight) Round.Hold<FlashlightItem>(Round.Local, "Flashlight");
            Host.Run(0.5f);
            int clamped = 0;
            foreach (Transform joint in mine.replacementViewModel.GetComponentsInChildren<Transform>(true)) {
                // Group 1 is the finger digit and group 2 the optional ".001" segment; other
                // joints are skipped.
                Match finger = Regex.Match(joint.name, @"^finger(\d)\.[LR](\.001)?$");
                if (!finger.Success) continue;
                // Finger 1 is limited to 35 degrees, or 40 with ".001"; other fingers to 65, or 75
                // with ".001".
                float limit = finger.Groups[1].Value == "1" ? (finger.Groups[2].Success ? 40f : 35f) : (finger.Groups[2].Success ? 75f : 65f);
                // A joint's turn is its angle from a local rotation of identity.
                float turn = Quaternion.Angle(Quaternion.identity, joint.localRotation);
                Assert.InRange(turn, 0f, limit + 0.01f);
                // A joint within 0.01 of its limit counts as clamped.
                if (turn > limit - 0.01f) clamped++;
            }
            // The stock fingers close to 80 degrees, so most joints reach their limit.
            Assert.InRange(clamped, 10, 20);
        }
    }
}
