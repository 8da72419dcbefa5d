using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace SlenderMan
{
    // ============================================================
    // One of the eight pages, held on the world's prefab list.
    //
    // Built on a vanilla valuable whose pickup and physics it reuses. It
    // carries the index it was spawned with, stays pinned to its wall spot
    // until someone takes it, is put back on a wall if it gets lost, and is
    // collected through the host when its holder uses it.
    // ============================================================
    internal class SlenderPage : MonoBehaviour
    {
        internal const string PrefabName = "Slender Page";
        internal static PrefabRef Prefab;

        internal const float Width = 0.3f;
        internal const float Height = 0.45f;

        private const float Thickness = 0.02f;

        // light enough to be carried about, but not a card
        private const float Mass = 0.2f;

        internal const float WallGap = 0.016f;

        // The page's outline renderer and its own face material.
        internal Renderer outline;
        internal Material material;

        // How far past the sheet on every side the outline reaches.
        internal const float OutlineMargin = 0.12f;

        // The tint of the rim drawn around a page.
        private static readonly Color OutlineColour = new Color(1f, 0.95f, 0.8f);

        // The rim texture: white, opaque over the sheet and fading out across
        // the margin around it.
        private static Texture2D HaloTexture()
        {
            // With the sheet at 0.3 by 0.45 and a 0.12 margin, the quad spans 0.54 by 0.69.
            float worldW = Width + 2f * OutlineMargin;   // the outline quad spans the sheet plus the margin each side
            float worldH = Height + 2f * OutlineMargin;
            int width = 128;
            // The height follows the quad's aspect so texels stay square: 128 * 0.69 / 0.54 rounds
            // to 164.
            int height = Mathf.RoundToInt(width * worldH / worldW);

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "Slender Page Halo", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

            Color32[] pixels = new Color32[width * height];

            // Distance from the sheet's own edge, as a fraction of the margin,
            // so the stroke is the same thickness whatever the sheet's shape.
            float RimAlpha(float px, float py)
            {
                // Zero anywhere inside the sheet, so the whole sheet area is fully opaque.
                float dx = Mathf.Max(0f, Mathf.Abs(px) - Width * 0.5f);
                float dy = Mathf.Max(0f, Mathf.Abs(py) - Height * 0.5f);
                float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / OutlineMargin);
                // The distance is Euclidean past the corners, which rounds them. Halfway across
                // the margin, d is 0.5, SmoothStep gives 0.5 and squaring gives 0.25, so alpha is
                // about 64.
                return Mathf.Pow(1f - Mathf.SmoothStep(0f, 1f, d), 2f);
            }

            // Each pixel is sampled at its centre, mapped to the quad's local span, from minus
            // half to plus half the width and height.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(RimAlpha(((x + 0.5f) / width - 0.5f) * worldW, ((y + 0.5f) / height - 0.5f) * worldH) * 255f));

            texture.SetPixels32(pixels);
            // The CPU copy is dropped after upload, so these pixels cannot be read back later.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // The texture belongs to the cached material, so it must outlive scene loads.
            DontDestroyOnLoad(texture);
            return texture;
        }

        internal static Material OutlineMaterial()
        {
            // Built once and shared by every page's outline.
            if (outlineMat) return outlineMat;

            // The first of these unlit shaders that is in the build.
            Shader shader = null;
            foreach (string candidate in new[] { "Sprites/Default", "UI/Default", "Unlit/Color" })
            { shader = Shader.Find(candidate); if (shader) break; }

            // Queue 3000 is Unity's transparent queue, which the faded alpha needs.
            outlineMat = new Material(shader) { name = "Slender Page Halo", renderQueue = 3000 };

            // Tinted with the rim colour; the texture's alpha shapes the rim.
            if (outlineMat.HasProperty("_Color")) outlineMat.SetColor("_Color", OutlineColour);
            outlineMat.mainTexture = HaloTexture();

            Plugin.Log.LogDebug($"[Slender] page outline shader: {(shader ? shader.name : "none")}.");
            return outlineMat;
        }

        internal static Color OutlineColourValue => OutlineColour;

        private static Material outlineMat;

        // The page's own grab object and network view.
        private PhysGrabObject pgo;
        private PhotonView view;

        // Where it is pinned, so an impact cannot knock it off the wall.
        internal int index = -1;
        internal bool pinned = true;
        private Vector3 pinPos;
        private Quaternion pinRot;

        private Renderer[] faces;
        private float lostCheck;
        private string prompt;

        internal Renderer[] Faces => faces ?? Array.Empty<Renderer>();

        // ---- building the prefab ----

        // Vanilla valuables the page can be built on, in order of preference.
        private static readonly string[] Bases =
        {
            "Valuables/02 Small/Valuable Museum Car",
            "Valuables/02 Small/Valuable Wizard Love Potion",
        };

        // The components a page keeps; every other MonoBehaviour on the copy is
        // destroyed.
        private static readonly HashSet<string> Keep = new HashSet<string>
        {
            "PhotonView", "PhotonTransformView", "PhotonRigidbodyView", "ValuableObject",
            "PhysGrabObject", "PhysGrabObjectImpactDetector", "RoomVolumeCheck",
            "PhysGrabObjectBoxCollider", "PhysGrabObjectCollider", "PhysGrabObjectMeshCollider",
            "NotValuableObject",
        };

        internal static void BuildAndRegister()
        {
            // Idempotent: a second call keeps the first prefab.
            if (Prefab != null) return;

            GameObject source = null;
            foreach (string path in Bases)
            {
                source = Resources.Load<GameObject>(path);
                // A base qualifies only with a ValuableObject, a PhysGrabObject and a grab
                // collider somewhere below it; otherwise the next path is tried.
                if (source && source.GetComponent<ValuableObject>() && source.GetComponent<PhysGrabObject>()
                    && source.GetComponentInChildren<PhysGrabObjectCollider>(true)) break;
                source = null;
            }
            if (!source) throw new Exception("No vanilla valuable to build the pages on (looked for " + string.Join(", ", Bases) + ").");

            var holder = new GameObject("SlenderMan Page Prefab");
            // The holder is inactive, so the copy made under it stays inactive and its scripts do
            // not wake up as a live object.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject page = UnityEngine.Object.Instantiate(source, holder.transform);
            page.name = PrefabName;

            // Every script the page does not keep goes.
            foreach (MonoBehaviour behaviour in page.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && !Keep.Contains(behaviour.GetType().Name)) UnityEngine.Object.DestroyImmediate(behaviour);

            // So do the audio filters and sources; the model and lights are switched off.
            foreach (Behaviour behaviour in page.GetComponentsInChildren<Behaviour>(true))
                if (behaviour is AudioLowPassFilter or AudioHighPassFilter or AudioReverbFilter
                    or AudioEchoFilter or AudioDistortionFilter or AudioChorusFilter)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (AudioSource audioSource in page.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audioSource);
            // The vanilla model is only hidden. The face quads added below are enabled in Start,
            // and the outline is not.
            foreach (Renderer renderer in page.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (Light light in page.GetComponentsInChildren<Light>(true))
                light.enabled = false;

            ValuableObject valuable = page.GetComponent<ValuableObject>();
            var notValuable = page.AddComponent<NotValuableObject>();
            var attribute = ScriptableObject.CreateInstance<PhysAttribute>();
            attribute.name = "PhysAttribute Slender Page";
            // 0.2, so the page is light enough to carry.
            attribute.mass = Mass;
            // The preset is referenced by the prefab, so it must outlive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(attribute);
            notValuable.physAttributePreset = attribute;

            // The valuable's audio and durability presets carry over to the
            // non-valuable that replaces it.
            if (valuable)
            {
                // Copied before the valuable is destroyed on the next lines.
                notValuable.audioPreset = valuable.audioPreset;
                notValuable.durabilityPreset = valuable.durabilityPreset;
                UnityEngine.Object.DestroyImmediate(valuable);
            }
            // A paper sound if there is one, else a cloth one; otherwise the
            // valuable's sound stays.
            PhysAudio paper = Resources.FindObjectsOfTypeAll<PhysAudio>()
                .FirstOrDefault(a => a && a.name.ToLowerInvariant().Contains("paper"));
            // Names are matched in lower case. The first match wins, in whatever order Unity
            // returns the loaded assets.
            paper ??= Resources.FindObjectsOfTypeAll<PhysAudio>()
                .FirstOrDefault(a => a && a.name.ToLowerInvariant().Contains("cloth"));
            if (paper) notValuable.audioPreset = paper;
            notValuable.hasHealth = false;

            PhysGrabObjectImpactDetector detector = page.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector)
            {
                // Impacts can never break the page or remove it.
                detector.isIndestructible = true;
                detector.destroyDisable = true;
                detector.indestructibleBreakEffects = false;
            }

            // The first PhysGrabObjectCollider's object becomes the page's only
            // collider host.
            PhysGrabObjectCollider[] grabColliders = page.GetComponentsInChildren<PhysGrabObjectCollider>(true);
            if (grabColliders.Length == 0)
                throw new Exception(source.name + " has no PhysGrabObjectCollider to reuse.");
            GameObject grabHost = grabColliders[0].gameObject;

            // Every collider but a box on the grab host goes, along with the
            // PhysGrabObjectCollider of any other host; the first grab collider's
            // material is kept for the box.
            PhysicsMaterial physicsMaterial = null;
            foreach (Collider collider in page.GetComponentsInChildren<Collider>(true))
            {
                // The material is read before this collider may be destroyed in the same pass.
                if (!physicsMaterial && collider.GetComponent<PhysGrabObjectCollider>())
                    physicsMaterial = collider.sharedMaterial;
                // Only a box on the grab host survives. Every other collider is destroyed, and so
                // is the grab component beside it when it is on another object.
                if (collider is BoxCollider && collider.gameObject == grabHost) continue;
                if (collider.gameObject != grabHost && collider.GetComponent<PhysGrabObjectCollider>())
                    UnityEngine.Object.DestroyImmediate(collider.GetComponent<PhysGrabObjectCollider>());
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // One box the game's own checks find on the grab host.
            BoxCollider grab = grabHost.GetComponent<BoxCollider>();
            // Added when the grab host had no box of its own.
            if (!grab) grab = grabHost.AddComponent<BoxCollider>();
            grab.enabled = true;
            grab.isTrigger = false;
            if (physicsMaterial) grab.sharedMaterial = physicsMaterial;

            // The box sits on the page's root, centred on the sheet and the sheet's size.
            if (grabHost != page)
            {
                // The host is put straight under the root with identity transform, so the box
                // below is sized in the page's own units.
                grabHost.transform.SetParent(page.transform, false);
                grabHost.transform.localPosition = Vector3.zero;
                grabHost.transform.localRotation = Quaternion.identity;
                grabHost.transform.localScale = Vector3.one;
            }
            grab.center = Vector3.zero;
            // 0.3 by 0.45 by 0.02.
            grab.size = new Vector3(Width, Height, Thickness);
            Plugin.Log.LogDebug($"[Slender] page grab collider: \"{grabHost.name}\" tag {grabHost.tag}, layer {LayerMask.LayerToName(grabHost.layer)}, {page.GetComponentsInChildren<Collider>(true).Length} collider(s) left, root layer {LayerMask.LayerToName(page.layer)}.");

            Transform centerOfMass = page.transform.Find("Center of Mass");
            // The mass centre sits in the middle of the sheet.
            if (centerOfMass) centerOfMass.localPosition = Vector3.zero;

            // The sheet: a quad on each side of the box.
            Face(page, "Page Front", new Vector3(0f, 0f, -0.0105f), Quaternion.identity);
            Face(page, "Page Back", new Vector3(0f, 0f, 0.0105f), Quaternion.Euler(0f, 180f, 0f));

            // the page's outline: a quad reaching past the sheet, hidden until shown.
            GameObject rim = GameObject.CreatePrimitive(PrimitiveType.Quad);
            rim.name = "Page Outline";
            // The quad's collider goes, so the box stays the only collider.
            UnityEngine.Object.DestroyImmediate(rim.GetComponent<Collider>());
            rim.layer = page.layer;
            rim.transform.SetParent(page.transform, false);
            rim.transform.localPosition = Vector3.zero;
            // 0.54 by 0.69, the same span the halo texture was drawn for.
            rim.transform.localScale = new Vector3(Width + 2f * OutlineMargin, Height + 2f * OutlineMargin, 1f);
            MeshRenderer ringRenderer = rim.GetComponent<MeshRenderer>();
            ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringRenderer.receiveShadows = false;
            // Hidden until something enables it; Start keeps it off.
            ringRenderer.enabled = false;

            page.AddComponent<SlenderPage>();

            // Registered last, so the network prefab carries every edit above.
            Prefab = NetworkPrefabs.RegisterNetworkPrefab("Valuables/Slender Page", page);
            if (Prefab == null) throw new Exception("REPOLib refused to register the page.");
            Plugin.Log.LogInfo($"Registered Slender Page (built on {source.name}, sound {(notValuable.audioPreset ? notValuable.audioPreset.name : "none")}).");
        }

        private static void Face(GameObject root, string name, Vector3 pos, Quaternion rot)
        {
            GameObject plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plane.name = name;
            UnityEngine.Object.DestroyImmediate(plane.GetComponent<Collider>());
            plane.layer = root.layer;
            plane.transform.SetParent(root.transform, false);
            plane.transform.localPosition = pos;
            plane.transform.localRotation = rot;
            plane.transform.localScale = new Vector3(Width, Height, 1f);
            plane.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // ---- in the world ----

        void Start()
        {
            pgo = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();

            // The index is the first instantiation datum, when it is an int.
            if (view && view.InstantiationData is { Length: > 0 } data && data[0] is int i)
                index = i;
            if (index < 0 || index >= Plugin.PageCount)
            {
                Plugin.Log.LogWarning($"[Slender] page with no valid index ({index}).");
                // There are eight pages, numbered 0 to 7. A page with no data (-1) becomes page 0.
                index = Mathf.Clamp(index, 0, Plugin.PageCount - 1);
            }

            // It is pinned where it was spawned.
            pinPos = transform.position;
            // The spawn pose is the wall spot it is held to.
            pinRot = transform.rotation;

            // A fresh material per page, destroyed with the page in OnDestroy.
            material = SlenderAssets.Lit(SlenderAssets.Page(index), $"Slender Page {index + 1}");
            faces = new[]
            {
                transform.Find("Page Front"),
                transform.Find("Page Back"),
            }
                .Where(t => t).Select(t => t.GetComponent<Renderer>()).ToArray();
            foreach (Renderer face in faces)
            {
                face.sharedMaterial = material;
                face.enabled = true;
            }
            Transform ring = transform.Find("Page Outline");
            outline = ring ? ring.GetComponent<Renderer>() : null;
            if (outline)
            {
                outline.sharedMaterial = OutlineMaterial();
                outline.enabled = false;
            }
            Pages.Register(this);
            Plugin.Log.LogDebug($"[Slender] page {index + 1} in the world at {pinPos:0.0} (view {(view ? view.ViewID : 0)}).");
        }

        void FixedUpdate()
        {
            // Pinning and recovery run only on the host or in singleplayer.
            if (!pgo || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // An unpinned page that has got lost is pinned again on the host.
            if (!pinned && !used) CheckLost();

            if (!pinned) return;

            // Any grab unpins the page. After that, only CheckLost pins it again.
            if (pgo.playerGrabbing.Count > 0 || pgo.grabbed)
            {
                pinned = false;
                pgo.OverrideKinematic(0);
                PhysGrabber who = pgo.playerGrabbing.FirstOrDefault(g => g && g.playerAvatar);
                Plugin.Log.LogDebug($"[Slender] page {index + 1} taken off the wall by {(who ? who.playerAvatar.playerName : "someone")}.");
                return;
            }
            // Re-applied every fixed step while pinned.
            pgo.OverrideKinematic(0.25f);

            // Keep the body pinned in the wall.
            Rigidbody body = pgo.rb;
            if (body)
            {
                // Tolerance is 1 cm (0.0001 is 0.01 squared) and 0.5 degrees. Inside it nothing is
                // written, so small drift is left alone.
                if ((body.position - pinPos).sqrMagnitude > 0.0001f || Quaternion.Angle(body.rotation, pinRot) > 0.5f)
                {
                    body.position = pinPos;
                    body.rotation = pinRot;
                    // The transform is set too, so it matches the body this frame.
                    transform.SetPositionAndRotation(pinPos, pinRot);
                }
            }
        }

        // Once a second: a page that fell below the level or ended up far from
        // every level point is pinned again on a fresh wall spot, if one is found.
        private void CheckLost()
        {
            // The timer starts at 0, so the first check runs at once; after that it runs every
            // second of fixed time.
            if ((lostCheck -= Time.fixedDeltaTime) > 0f) return;
            lostCheck = 1f;

            // One a player is holding is not lost.
            if (pgo.playerGrabbing.Count > 0) return;

            Vector3 at = transform.position;
            string why = null;
            // Lost means more than 5 m below the lowest level point, or more than 50 m from the
            // nearest one.
            if (at.y < Pages.LowestY - 5f) why = $"fell below the level (y {at.y:0.0}, lowest level point {Pages.LowestY:0.0})";
            else if (Pages.NearestLevelPoint(at) > 50f) why = $"out of the map ({Pages.NearestLevelPoint(at):0} m from any level point)";

            if (why == null) return;

            // With no spot found, the page stays where it is and is checked again in a second.
            if (!Pages.HostFreshSpot(out Vector3 spot, out Quaternion rotation))
            {
                Plugin.Log.LogWarning($"[Slender] page {index + 1} {why}, but no fresh wall spot was found.");
                return;
            }

            Plugin.Log.LogDebug($"[Slender] page {index + 1} {why}: pinned again at {spot:0.0}.");
            pinPos = spot;
            pinRot = rotation;
            pinned = true;
            if (pgo.rb)
            {
                // Velocities are cleared so the page does not drift off its new spot.
                pgo.rb.linearVelocity = Vector3.zero;
                pgo.rb.angularVelocity = Vector3.zero;
                pgo.rb.position = spot;
                pgo.rb.rotation = rotation;
            }
            transform.SetPositionAndRotation(spot, rotation);
            pgo.OverrideKinematic(0.25f);
        }

        // ---- use ----

        private float lastUse = -9f;

        void Update()
        {
            if (!pgo) return;

            // Held only when the local grabber is holding this very page.
            bool held = pgo.grabbedLocal && PhysGrabber.instance && PhysGrabber.instance.grabbed
                        && PhysGrabber.instance.grabbedPhysGrabObject == pgo;

            if (!held)
            {
                // Cleared on release, so the prompt text is built again on the next hold.
                prompt = null;
                return;
            }

            if (ItemInfoUI.instance)
            {
                prompt ??= "Page <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";
                ItemInfoUI.instance.ItemInfoText(null, prompt, false);
            }

            // Ignored while player input is disabled. At most one use per 0.4 s; lastUse starts at
            // -9, so the first press always passes.
            if (pgo.heldByLocalPlayer
                && PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0
                && SemiFunc.InputDown(InputKey.Interact) && Time.time - lastUse > 0.4f)
            {
                lastUse = Time.time;
                Plugin.Log.LogDebug($"[Slender] using page {index + 1}.");
                // The host acts directly with no sender; a client asks the master client.
                if (SemiFunc.IsMasterClientOrSingleplayer()) HostUse(null);
                else view.RPC(nameof(UsePageRPC), RpcTarget.MasterClient);
            }
        }

        // ---- collecting ----

        [PunRPC]
        private void UsePageRPC(PhotonMessageInfo info = default)
        {
            // Only the master client acts on a request.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            HostUse(info.Sender);
        }

        private bool used;

        // The page leaves, and is counted. Only the page's own index is
        // trusted: a second use is ignored, and so is a use from a player who
        // is not holding the page.
        private void HostUse(Player sender)
        {
            if (used) return;
            // A null or local sender is the host's own use and is not checked for holding.
            if (sender != null && !sender.IsLocal && !pgo.playerGrabbing.Any(g => g && g.photonView && g.photonView.Owner == sender))
            { Plugin.Log.LogDebug($"[Slender] ignored a use of page {index + 1} from {sender.NickName}, who isn't holding it."); return; }
            // Set before the page is destroyed, so any further requests already in flight are
            // dropped.
            used = true;
            pinned = false;
            Plugin.Log.LogDebug($"[Slender] page {index + 1} collected{(sender != null ? " by " + sender.NickName : "")}.");

            // The collector is the sender's avatar, or the local one for the
            // host's own use.
            PlayerAvatar taker = sender == null || sender.IsLocal ? PlayerAvatar.instance
                : GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.photonView && p.photonView.Owner == sender);
            // The page is counted before its object is destroyed.
            Pages.HostTake(index, taker);
            pgo.DestroyPhysGrabObject();
        }

        // ---- teardown ----

        void OnDestroy()
        {
            Pages.Unregister(this);
            // The sheet's material belongs to this page alone.
            if (material) UnityEngine.Object.Destroy(material);
        }
    }
}
