/*
 * Casts a ray each frame from a hand's UI-laser transform, but only while the plugin reports the
 * allowed server, and lets that ray press menus. The ray is tested against physics colliders on
 * layer 19 and, separately, against world-space Unity UI selectables by a plane-and-rect test, and
 * the nearer target wins. PowerUI targets are driven through a static 3D resolver that hands back
 * the owning laser's stored hit, followed by mouse down and up calls. Other colliders are clicked
 * directly, Unity UI buttons are invoked, and sliders and scrollbars follow the ray while the
 * trigger is held. The static fields are shared by both hands, so overrideOwner records which
 * laser the resolver answers for.
 */
using System;
using System.Collections.Generic;
using ExtUI;
using MagicalActual;
using UnityEngine;
using UnityEngine.UI;
using PowerUI;

namespace ObreVia
{
    public sealed class MenuLaser : MonoBehaviour
    {
        /// <summary>
        /// Physics raycasts consider only layer 19.
        /// </summary>
        private const int MenuMask = 1 << 19;
        private const float MaxDistance = 8f;
        /// <summary>
        /// Collider hits nearer than this distance still draw the beam but are not clicked when the
        /// trigger goes down.
        /// </summary>
        private const float PokeDistance = 0.05f;

        /// <summary>
        /// Hover colour is used while the trigger is up, and the pressed colour below while it is
        /// held.
        /// </summary>
        private static readonly Color HoverColor = new Color(0.35f, 0.82f, 1f, 0.93f);
        private static readonly Color PressedColor = new Color(0.65f, 0.92f, 1f, 1f);

        // PowerUI's resolver is global state. A laser can only own its own
        // BatchBox callback, and only for the exact hit it classified as its own.
        private static MenuLaser overrideOwner;
        /// <summary>
        /// The hit the resolver returns while overrideOwner is set. Only the owning laser writes
        /// it.
        /// </summary>
        private static RaycastHit overrideHit;
        /// <summary>
        /// The delegate this class last put into OnResolve3D. Comparing against it shows whether
        /// another handler has replaced it since.
        /// </summary>
        private static Delegate installedResolver;
        /// <summary>
        /// Cache of world-space selectables, rebuilt at most every 0.3 s by RaycastGui and shared
        /// by every laser.
        /// </summary>
        private static readonly List<Selectable> guiList = new List<Selectable>();
        private static float nextGuiRefresh;

        private OrbusTrackedController controller;
        private Transform aim;
        private LineRenderer line;
        private Material lineMaterial;
        /// <summary>
        /// Trigger state from the previous frame, used to detect press and release edges.
        /// </summary>
        private bool triggerWasDown;
        /// <summary>
        /// True from this laser's PowerUI OnMouseDown until the matching OnMouseUp. While it is
        /// true, this laser keeps resolver ownership even if the ray leaves the menu.
        /// </summary>
        private bool powerUiDown;
        /// <summary>
        /// True while a press that began on a Unity UI selectable is held, so a drag continues even
        /// after the ray leaves the element.
        /// </summary>
        private bool ownGuiPress;
        private Selectable pressedGui;
        private bool pressedIsSliderOrScrollbar;

        /// <summary>
        /// Takes the controller and aim transform from the Grabber and disables itself if either is
        /// missing, so Update never runs without them. It then builds an overlay material and a
        /// hidden two-point LineRenderer child.
        /// </summary>
        private void Start()
        {
            Grabber grabber = GetComponent<Grabber>();
            if (grabber == null || grabber.myController == null || grabber.myUILaser == null)
            {
                enabled = false;
                return;
            }

            controller = grabber.myController;
            aim = grabber.myUILaser.transform;

            // Falls back to Sprites/Default if Internal-Colored is not found. The blend and depth
            // properties below are set only for the first shader.
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            lineMaterial = new Material(shader);
            lineMaterial.name = "TordaTro Laser Overlay";
            if (shader.name == "Hidden/Internal-Colored")
            {
                // Alpha blending, no depth write, an always-passing depth test and no culling
                // together draw the beam over all geometry.
                lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                lineMaterial.SetInt("_ZWrite", 0);
                lineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            // Queue 4000 is Unity's overlay queue, so the beam is drawn after opaque and
            // transparent geometry.
            lineMaterial.renderQueue = 4000;

            GameObject child = new GameObject("ObreViaLine");
            child.transform.SetParent(transform, false);
            line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = lineMaterial;
            line.startWidth = 0.0035f;
            line.endWidth = 0.0023f;
            line.positionCount = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
        }

        /// <summary>
        /// Runs every active frame. If OnResolve3D still holds the installed wrapper, it returns at
        /// once. Otherwise it wraps the current handler, captured in current, so resolves fall
        /// through to that handler whenever no laser owns the override.
        /// </summary>
        private static void EnsureResolver()
        {
            var current = PowerUI.Input.OnResolve3D;
            if (current != null && current == installedResolver) return;

            PowerUI.Input.OnResolve3D = ResolveLaserHitAndChain;
            // Stores the delegate as PowerUI now holds it, which the next call compares against.
            installedResolver = PowerUI.Input.OnResolve3D;

            bool ResolveLaserHitAndChain(out RaycastHit hit, UIEvent ev)
            {
                // While any laser owns the override, every 3D resolve reports success with that
                // laser's hit.
                if (overrideOwner != null) { hit = overrideHit; return true; }
                if (current != null) return current(out hit, ev);
                hit = default(RaycastHit);
                return false;
            }
        }

        private void Update()
        {
            if (controller == null || aim == null || line == null) return;

            // Off the allowed server, any held press is released so nothing stays down in PowerUI
            // or Unity UI, and the beam is hidden.
            if (Plugin.Instance == null || !Plugin.Instance.IsOnAllowedServer)
            {
                if (triggerWasDown || powerUiDown || ownGuiPress) CancelInput();
                line.enabled = false;
                return;
            }
            EnsureResolver();

            Ray ray = new Ray(aim.position, aim.forward);
            bool anyHit = Physics.Raycast(ray, out RaycastHit hit, MaxDistance, MenuMask);
            // The UI target wins only when strictly nearer. With a UI hit at 1.2 m and a collider
            // at 1.5 m the UI is chosen; with the collider at 1.0 m the collider is.
            bool guiHit = RaycastGui(ray, out Selectable guiSelectable, out float guiDistance, out Vector3 guiPoint)
                && (!anyHit || guiDistance < hit.distance);
            bool belongsToUs = anyHit && !guiHit;
            bool isPowerUi = belongsToUs
                && hit.collider.name == "PowerUI-BatchBox";
            bool down = controller.triggerPressed;

            // Ownership is taken only when it is free or already ours, so hovering with one hand
            // does not steal a resolve from the other. Hovering also records the touched menu.
            if (isPowerUi && (overrideOwner == null || overrideOwner == this))
            {
                overrideOwner = this;
                overrideHit = hit;
                TrackPowerUi(hit);
            }

            // The drag updates before edge handling, so a held slider follows this frame's ray.
            if (ownGuiPress && down) UpdateGuiDrag(ray);

            // On the rising edge a UI press takes precedence; a collider is clicked only at or
            // beyond PokeDistance.
            if (down && !triggerWasDown)
            {
                if (guiHit) BeginGuiPress(guiSelectable, ray);
                else if (belongsToUs && hit.distance >= PokeDistance) ClickMenu(hit, isPowerUi);
            }
            else if (!down && triggerWasDown)
            {
                // On the falling edge both kinds of press are released.
                EndGuiPress();
                ReleasePowerUi();
            }

            // While a UI press is held, the beam ends where the ray meets the pressed element's
            // plane, even outside its rect. Otherwise it ends at the chosen UI or collider point.
            Vector3 draggedPoint = Vector3.zero;
            bool ownGuiActive = ownGuiPress && down && pressedGui != null
                && TryPointOnGuiPlane(pressedGui, ray, out draggedPoint);
            bool render = ownGuiActive || guiHit || belongsToUs;
            line.enabled = render;
            if (render)
            {
                line.SetPosition(0, aim.position);
                line.SetPosition(1, ownGuiActive ? draggedPoint : guiHit ? guiPoint : hit.point);
                line.startColor = line.endColor = down ? PressedColor : HoverColor;
            }

            triggerWasDown = down;
            // Gives up ownership once the ray leaves PowerUI, unless a PowerUI press is still
            // held.
            if (!isPowerUi && overrideOwner == this && !powerUiDown) overrideOwner = null;
        }

        /// <summary>
        /// Records the collider's grandparent as the last touched menu, along with the hit point.
        /// Nothing changes if the collider has fewer than two ancestors.
        /// </summary>
        private static void TrackPowerUi(RaycastHit hit)
        {
            Transform batch = hit.collider.transform.parent;
            if (batch == null || batch.parent == null) return;
            InterfaceAPI.lastMenuTouched = batch.parent.gameObject;
            InterfaceAPI.lastMenuTouchPosition = hit.point;
        }

        /// <summary>
        /// For PowerUI, unless the other hand still holds a PowerUI press, it releases any earlier
        /// press, sets this laser as owner with this hit so the resolver answers with it, and sends
        /// mouse down; mouse up follows on trigger release.
        /// Other colliders get an IPointerClickHandler call, or failing that a ClickButton message.
        /// Both paths end with a haptic pulse; a refused PowerUI click gets none.
        /// </summary>
        private void ClickMenu(RaycastHit hit, bool powerUi)
        {
            if (powerUi)
            {
                // A press the other hand still holds keeps the resolver until its mouse up.
                if (overrideOwner != null && overrideOwner != this && overrideOwner.powerUiDown) return;
                ReleasePowerUi();
                overrideOwner = this;
                overrideHit = hit;
                PowerUI.Input.OnMouseDown(0, 0);
                powerUiDown = true;
            }
            else
            {
                GameObject target = hit.collider.gameObject;
                var click = target.GetComponent<UnityEngine.EventSystems.IPointerClickHandler>();
                // With DontRequireReceiver, the message is dropped silently if no component
                // handles ClickButton.
                if (click != null) click.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
                else target.SendMessage("ClickButton", SendMessageOptions.DontRequireReceiver);
            }
            controller.HapticPulse(700, 0f);
        }

        private void ReleasePowerUi()
        {
            // Does nothing unless this laser sent the matching mouse down.
            if (!powerUiDown) return;
            PowerUI.Input.OnMouseUp(0, 0);
            powerUiDown = false;
            if (overrideOwner == this) overrideOwner = null;
        }

        /// <summary>
        /// Every 0.3 s of unscaled time, it rebuilds the cache from selectables that have a
        /// RectTransform and whose nearest parent Canvas renders in world space. Each active,
        /// interactable candidate is then intersected with its own rect plane. bestDistance starts
        /// at MaxDistance, so the result is the nearest hit within range whose point lies inside
        /// the rect.
        /// </summary>
        private static bool RaycastGui(Ray ray, out Selectable best, out float bestDistance, out Vector3 bestPoint)
        {
            best = null;
            bestDistance = MaxDistance;
            bestPoint = Vector3.zero;
            if (Time.unscaledTime >= nextGuiRefresh)
            {
                nextGuiRefresh = Time.unscaledTime + 0.3f;
                guiList.Clear();
                foreach (Selectable candidate in UnityEngine.Object.FindObjectsOfType<Selectable>())
                {
                    if (!(candidate.transform is RectTransform)) continue;
                    Canvas canvas = candidate.GetComponentInParent<Canvas>();
                    if (canvas != null && canvas.renderMode == RenderMode.WorldSpace) guiList.Add(candidate);
                }
            }
            foreach (Selectable candidate in guiList)
            {
                // Destroyed entries compare equal to null through Unity's overloaded operator and
                // are skipped until the next refresh.
                if (candidate == null || !candidate.IsActive() || !candidate.IsInteractable()) continue;
                RectTransform rect = candidate.transform as RectTransform;
                // The plane test fails when the ray is parallel to the plane, and negative
                // distances are also rejected.
                if (!new Plane(rect.forward, rect.position).Raycast(ray, out float distance)
                    || distance < 0f || distance >= bestDistance) continue;
                Vector3 world = ray.GetPoint(distance);
                Vector3 local = rect.InverseTransformPoint(world);
                // The point lies on the rect's plane, so only its local x and y are checked
                // against the rect.
                if (!rect.rect.Contains(new Vector2(local.x, local.y))) continue;
                best = candidate;
                bestDistance = distance;
                bestPoint = world;
            }
            return best != null;
        }

        /// <summary>
        /// Unlike RaycastGui, this applies no rect bounds and no distance limit, so drags keep
        /// working past the element's edges.
        /// </summary>
        private static bool TryPointOnGuiPlane(Selectable selectable, Ray ray, out Vector3 point)
        {
            point = Vector3.zero;
            if (selectable == null) return false;
            RectTransform rect = selectable.transform as RectTransform;
            if (rect == null) return false;
            Plane plane = new Plane(rect.forward, rect.position);
            if (!plane.Raycast(ray, out float distance) || distance < 0f) return false;
            point = ray.GetPoint(distance);
            return true;
        }

        /// <summary>
        /// Remembers the press. A slider or scrollbar jumps to the ray at once; a Button fires
        /// onClick once, at press time; any other selectable gets a pointer click, but only if an
        /// EventSystem exists.
        /// </summary>
        private void BeginGuiPress(Selectable selectable, Ray ray)
        {
            if (selectable == null) return;
            pressedGui = selectable;
            ownGuiPress = true;
            pressedIsSliderOrScrollbar = selectable is Slider || selectable is Scrollbar;
            if (pressedIsSliderOrScrollbar) UpdateGuiDrag(ray);
            else
            {
                if (selectable is Button button) button.onClick.Invoke();
                else if (UnityEngine.EventSystems.EventSystem.current != null)
                    UnityEngine.EventSystems.ExecuteEvents.Execute(selectable.gameObject,
                        new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
                        UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
            }
            controller.HapticPulse(700, 0f);
        }

        /// <summary>
        /// Maps the plane point into the handle's parent rect (the slide area), or into the
        /// element's own rect when there is no handle.
        /// </summary>
        private void UpdateGuiDrag(Ray ray)
        {
            if (!ownGuiPress || pressedGui == null || !pressedIsSliderOrScrollbar) return;
            if (!TryPointOnGuiPlane(pressedGui, ray, out Vector3 world)) return;
            if (pressedGui is Slider slider)
            {
                RectTransform rect = slider.handleRect != null
                    ? slider.handleRect.parent as RectTransform : slider.GetComponent<RectTransform>();
                if (rect == null) return;
                Vector3 local = rect.InverseTransformPoint(world);
                Rect bounds = rect.rect;
                // The axis and flip follow the direction. For example, with bounds from -50 to 50
                // and local.x of 25, LeftToRight gives 0.75 and RightToLeft gives 0.25.
                float normalized = slider.direction == Slider.Direction.RightToLeft
                        ? 1f - Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x)
                    : slider.direction == Slider.Direction.BottomToTop
                        ? Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y)
                    : slider.direction == Slider.Direction.TopToBottom
                        ? 1f - Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y)
                        : Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x);
                slider.normalizedValue = Mathf.Clamp01(normalized);
            }
            else if (pressedGui is Scrollbar scrollbar)
            {
                RectTransform rect = scrollbar.handleRect != null
                    ? scrollbar.handleRect.parent as RectTransform : scrollbar.GetComponent<RectTransform>();
                if (rect == null) return;
                Vector3 local = rect.InverseTransformPoint(world);
                Rect bounds = rect.rect;
                float progress = scrollbar.direction == Scrollbar.Direction.RightToLeft
                        ? 1f - Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x)
                    : scrollbar.direction == Scrollbar.Direction.BottomToTop
                        ? Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y)
                    : scrollbar.direction == Scrollbar.Direction.TopToBottom
                        ? 1f - Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y)
                        : Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x);
                // The handle covers size of the track, so its centre travels only 1 minus size.
                // With size 0.2 and progress 0.5 the value is (0.5 − 0.1) / 0.8 = 0.5, and
                // progress 0.1 gives 0. The 0.0001 floor keeps the division finite when size is 1.
                float travel = Mathf.Max(0.0001f, 1f - scrollbar.size);
                scrollbar.value = Mathf.Clamp01((progress - scrollbar.size * 0.5f) / travel);
            }
        }

        private void EndGuiPress()
        {
            ownGuiPress = false;
            pressedGui = null;
            pressedIsSliderOrScrollbar = false;
        }

        /// <summary>
        /// Plugin calls this when disabling. It ends any UI press, sends mouse up if a PowerUI
        /// press is pending, and drops ownership. Clearing triggerWasDown makes the next held
        /// trigger count as a fresh press.
        /// </summary>
        public void CancelInput()
        {
            EndGuiPress();
            ReleasePowerUi();
            if (overrideOwner == this) overrideOwner = null;
            triggerWasDown = false;
            if (line != null) line.enabled = false;
        }

        /// <summary>
        /// Disabling cancels input, so no mouse down or resolver ownership outlives the component.
        /// </summary>
        private void OnDisable() { CancelInput(); }

        private void OnDestroy()
        {
            CancelInput();
            // The material was created in Start and is referenced only here, so it is destroyed
            // with the component.
            if (lineMaterial != null) Destroy(lineMaterial);
        }
    }
}
