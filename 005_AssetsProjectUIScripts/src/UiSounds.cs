using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts
{
	/// <summary>
	/// Makes every UI Toolkit screen in the game emit interface sounds without touching
	/// one of the screens. A single set of handlers registered in
	/// <see cref="TrickleDown.TrickleDown"/> phase on each panel's visual tree sees every
	/// pointer and navigation event the panel produces, including ones from elements
	/// added after the panel was shown. A static handler cannot die with a destroyed screen.
	/// </summary>
	public static class UiSounds
	{
		/// <summary>
		/// Focus that arrives this soon after a pointer press has already sounded one
		/// for that press.
		/// </summary>
		private const float FocusAfterPressSeconds = 0.15f;

		private static readonly HashSet<IPanel> Bound = new HashSet<IPanel>();

		/// <summary>
		/// -1 means no press yet: at unscaledTime 0.1 the gap is 1.1 s, well past the window, so
		/// the first focus still sounds.
		/// </summary>
		private static float _lastPointerDown = -1f;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			// Runs before Install and before any scene loads, so panels from a previous play
			// session are not taken as already bound.
			Bound.Clear();
			_lastPointerDown = -1f;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Install()
		{
			// With domain reloading disabled the static subscription survives,
			// so subscribe exactly once.
			SceneManager.sceneLoaded -= OnSceneLoaded;
			SceneManager.sceneLoaded += OnSceneLoaded;
		}

		private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			// sceneLoaded fires after the scene's objects wake, so documents present
			// from the start already have their panels by now.
			foreach (UIDocument document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
				Bind(document.rootVisualElement?.panel);
		}

		/// <summary>
		/// Registers the sound handlers once per panel. Safe to call repeatedly for the
		/// same panel.
		/// </summary>
		public static void Bind(IPanel panel)
		{
			// HashSet.Add returns false for a panel already present, which keeps Bind from
			// registering handlers twice.
			if (panel == null || !Bound.Add(panel))
				return;

			VisualElement root = panel.visualTree;

			// PointerEnterEvent does not bubble, so the handlers ride the trickle-down
			// phase: the root sees every event before its target does.
			root.RegisterCallback<PointerEnterEvent>(OnPointerEnter, TrickleDown.TrickleDown);
			root.RegisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
			// Unscaled time keeps the window working in menus shown while timeScale is 0.
			root.RegisterCallback<PointerDownEvent>(evt => _lastPointerDown = Time.unscaledTime, TrickleDown.TrickleDown);

			root.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
			root.RegisterCallback<NavigationSubmitEvent>(OnSubmit, TrickleDown.TrickleDown);
			root.RegisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.TrickleDown);
			// Slider raises ChangeEvent<float> and SliderInt raises ChangeEvent<int>; other value
			// types never reach OnSliderChanged.
			root.RegisterCallback<ChangeEvent<float>>(OnSliderChanged<float>, TrickleDown.TrickleDown);
			root.RegisterCallback<ChangeEvent<int>>(OnSliderChanged<int>, TrickleDown.TrickleDown);
		}

		// Mouse hover over an enabled button or toggle.
		private static void OnPointerEnter(PointerEnterEvent evt)
		{
			// Entering a button's label targets the label, which is not pressable, so moving
			// across a button sounds only once.
			if (evt.target is VisualElement element && IsPressable(element))
				Sfx.Play2D("core:ui_hover", 1f);
		}

		// Keyboard and gamepad navigation moves focus without hovering. Focus that
		// directly follows a pointer press is skipped; the press sounds on its own.
		private static void OnFocusIn(FocusInEvent evt)
		{
			// Press at 10.00 and focus at 10.10 gives a 0.10 s gap, under 0.15, so no second
			// sound.
			if (Time.unscaledTime - _lastPointerDown < FocusAfterPressSeconds)
				return;
			if (evt.target is VisualElement element && IsPressable(element) && IsShown(element))
				Sfx.Play2D("core:ui_hover", 1f);
		}

		// Cancel sounds ui.back when the focused element is enabled and shown.
		private static void OnCancel(NavigationCancelEvent evt)
		{
			if (evt.target is VisualElement target &&
				target.focusController?.focusedElement is VisualElement focusedElement &&
				focusedElement.enabledInHierarchy && IsShown(focusedElement))
			{
				Sfx.Play2D("core:ui_back", 1f);
			}
		}

		// Runs on the trickle, before the pressed element's own callback.
		private static void OnClick(ClickEvent evt)
		{
			VisualElement button = PressableFrom(evt.target as VisualElement);
			if (button != null)
				Sfx.Play2D(IsBack(button) ? "core:ui_back" : "core:ui_click", 1f);
		}

		private static void OnSubmit(NavigationSubmitEvent evt)
		{
			VisualElement element = evt.target as VisualElement;

			// Prefer the focused element; the target stands in when nothing has focus.
			VisualElement focused = (element as Focusable)?.focusController?.focusedElement as VisualElement;
			// A label target is walked up to its enclosing button.
			VisualElement button = PressableFrom(focused ?? element);
			if (button != null && IsShown(button))
				Sfx.Play2D(IsBack(button) ? "core:ui_back" : "core:ui_click", 1f);
		}

		// Only sliders sound, and only while focus is on the slider or inside it.
		private static void OnSliderChanged<T>(ChangeEvent<T> evt)
		{
			// Other float and int fields raise the same events and are filtered out here.
			if (!(evt.target is Slider) && !(evt.target is SliderInt))
				return;

			VisualElement slider = (VisualElement)evt.target;
			// Values set while focus is elsewhere stay silent.
			if (slider.focusController?.focusedElement is VisualElement focused &&
				(focused == slider || slider.Contains(focused)))
			{
				Sfx.Play2D("core:ui_slider", 1f);
			}
		}

		/// <summary>Buttons and toggles are the only elements that sound on press.</summary>
		private static bool IsPressable(VisualElement element) =>
			element.enabledInHierarchy && (element is Button || element is Toggle);

		/// <summary>
		/// False when the element or any of its ancestors is not displayed or is hidden.
		/// </summary>
		private static bool IsShown(VisualElement element)
		{
			// One hidden or undisplayed ancestor anywhere up to the root is enough to return
			// false.
			for (VisualElement e = element; e != null; e = e.parent)
			{
				if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden)
					return false;
			}

			return true;
		}

		// The event target may be a child of a button (its label), so sound comes
		// from the enabled button or toggle it lives in.
		private static VisualElement PressableFrom(VisualElement element)
		{
			for (VisualElement e = element; e != null; e = e.parent)
			{
				if (IsPressable(e))
					return e;
			}

			return null;
		}

		// An escape-the-screen action is named "...Back" or "...Cancel...", is an X close
		// button ("Close..."), or the reject answer of a Yes/No choice ("...No"). Everything
		// else is a normal click.
		private static bool IsBack(VisualElement element)
		{
			string name = element.name;
			// Matching is case-sensitive: "ConfirmNo" and "BtnCancel" count as back, while
			// "backButton" and "Notes" do not.
			return !string.IsNullOrEmpty(name) &&
				(name.Contains("Back") || name.StartsWith("Close") || name.EndsWith("No") || name.Contains("Cancel"));
		}
	}
}
