/*
 * Writes a per-session diagnostic log, hooks the cart pilot into the game through Harmony patches,
 * and measures a cart's collision shape. The start patch attaches a CartPilotController to each
 * large cart. The player update patch reads the configured destination keys each frame and gives
 * the nearest cart a command. The gun misfire patch asks the controller whether the gun's position
 * counts as carried by a driving cart. DiagLog must be initialised before Write records anything,
 * and once running it also copies the plugin's own log messages into the file.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CartPilot
{
	/// <summary>One line per event into BepInEx/CartPilotLogs - flushed on every write.</summary>
	internal static class DiagLog
	{
		private static StreamWriter writer;
		internal static string FilePath;

		internal static void Init()
		{
			try
			{
				string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "CartPilotLogs");
				Directory.CreateDirectory(dir);
				// The timestamped name gives each session its own file, and append mode means a
				// second start within the same second adds to that file instead of overwriting it.
				FilePath = Path.Combine(dir, $"session_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
				writer = new StreamWriter(FilePath, true, Encoding.UTF8) { AutoFlush = true };
				Write("session", $"{Plugin.Name} {Plugin.Version} started");
				BepInEx.Logging.Logger.Listeners.Add(new Listener());
			}
			catch (Exception e)
			{
				// Write checks writer for null, so logging does nothing when the file could not be
				// opened.
				Plugin.Log.LogError($"Diagnostic log disabled: {e.Message}");
			}
		}

		internal static void Write(string evt, string text)
		{
			if (writer == null) return;
			// Fields are tab-separated: wall-clock time, game time to two decimals, the level tag,
			// the event name and the text.
			try { writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff}\t{Time.time:F2}\t{Level()}\t{evt}\t{text}"); }
			catch { /* a failing log write must never touch the game */ }
		}

		private static string Level()
		{
			RunManager rm = RunManager.instance;
			// Before a run or current level exists the tag is level=?; otherwise it is the level
			// name followed by # and levelsCompleted.
			if (rm == null || rm.levelCurrent == null) return "level=?";
			return $"level={rm.levelCurrent.name}#{rm.levelsCompleted}";
		}

		private class Listener : ILogListener
		{
			public void LogEvent(object sender, LogEventArgs e)
			{
				// Only entries from the plugin's own logger are copied, so other sources stay out
				// of the file; Info becomes the event log and other levels use their lower-case
				// name, such as warning.
				if (!ReferenceEquals(e.Source, Plugin.Log)) return;
				DiagLog.Write(e.Level == LogLevel.Info ? "log" : e.Level.ToString().ToLower(), e.Data?.ToString());
			}
			public void Dispose() { }
		}
	}

	/// <summary>
	/// Command keys: a pressed destination key sends the nearest cart there.
	/// </summary>
	[HarmonyPatch(typeof(PlayerController), "Update")]
	internal static class PlayerControllerUpdatePatch
	{
		private static void Postfix(PlayerController __instance)
		{
			Keyboard keyboard = Keyboard.current;
			// Nothing happens while chat is active, so typed letters do not trigger commands.
			if (keyboard == null || ChatOpen()) return;
			foreach ((ConfigEntry<Key> key, Destination dest) in Cfg.DestinationKeys)
			{
				// Unbound entries (Key.None) are skipped, and several keys pressed in one frame
				// each send a command to whichever cart is nearest.
				if (key.Value == Key.None || !keyboard[key.Value].wasPressedThisFrame) continue;
				CartPilotController cart = CartPilotController.Nearest(__instance.transform.position);
				if (cart == null)
				{
					Plugin.Log.LogInfo("No cart to command.");
					// Returning ends the loop for this frame, so the remaining keys are not
					// checked.
					return;
				}
				cart.SendCommand(dest, __instance.transform.position);
			}
		}

		private static bool ChatOpen() =>
			ChatManager.instance != null && ChatManager.instance.chatState == ChatManager.ChatState.Active;
	}

	/// <summary>
	/// Skips the gun misfire while it is carried in a driving cart.
	/// </summary>
	[HarmonyPatch(typeof(ItemGun), "Misfire")]
	internal static class ItemGunMisfirePatch
	{
		/// <summary>
		/// A Harmony prefix that returns false skips the original, so Misfire runs only when
		/// CarryingWhileDriving is false for the gun's position.
		/// </summary>
		private static bool Prefix(ItemGun __instance) =>
			!CartPilotController.CarryingWhileDriving(__instance.transform.position);
	}

	[HarmonyPatch(typeof(PhysGrabCart), "Start")]
	internal static class PhysGrabCartStartPatch
	{
		private static void Postfix(PhysGrabCart __instance)
		{
			// Small carts get no controller, and the existing-component check keeps each cart to
			// one controller.
			if (__instance.isSmallCart || __instance.GetComponent<CartPilotController>() != null) return;
			__instance.gameObject.AddComponent<CartPilotController>();
		}
	}

	internal struct CartShape
	{
		public float HalfWidth;
		public float HalfLength;
		public float Height;
		public float BottomY;

		/// <summary>
		/// The cart's own colliders, measured in its local space and scaled by its world scale.
		/// </summary>
		public static CartShape Measure(Rigidbody rb)
		{
			Transform t = rb.transform;
			Bounds b = new Bounds();
			bool any = false;
			foreach (Collider col in rb.GetComponentsInChildren<Collider>())
			{
				// Only solid colliders attached to this rigidbody count, so triggers and colliders
				// of other bodies under the cart are ignored.
				if (col.isTrigger || col.attachedRigidbody != rb || !TryOwnBounds(col, out Bounds local)) continue;
				for (int i = 0; i < 8; i++) // all eight corners, so asymmetric colliders still span their true half-extent either way
				{
					// Each bit of i picks min or max on one axis: i = 5 (binary 101) gives corner
					// (1,0,1), which maps to (max.x, min.y, max.z).
					Vector3 corner = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
					// The corner goes from the collider's local space to world and back into the
					// cart's local space, which drops the cart's scale; lossyScale restores it
					// below.
					Vector3 p = t.InverseTransformPoint(col.transform.TransformPoint(Vector3.Scale(corner, local.size) + local.min));
					// The first point seeds the bounds so the default zero-sized box at the origin
					// is not included.
					if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
					else b.Encapsulate(p);
				}
			}
			if (!any) // nothing measurable: a rough fallback size
			{
				Plugin.Log.LogWarning("Cart has no measurable colliders, using fallback size.");
				return new CartShape { HalfWidth = 0.6f, HalfLength = 0.9f, Height = 1f, BottomY = 0f };
			}
			Vector3 s = t.lossyScale;
			// Half sizes take the larger distance from the cart origin: x from -0.4 to 0.7 gives
			// HalfWidth 0.7 before scaling.
			return new CartShape
			{
				HalfWidth = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x)) * s.x,
				HalfLength = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z)) * s.z,
				Height = b.size.y * s.y,
				BottomY = b.min.y * s.y,
			};
		}

		private static bool TryOwnBounds(Collider col, out Bounds b)
		{
			switch (col)
			{
				case BoxCollider box: b = new Bounds(box.center, box.size); return true;
				case SphereCollider sphere: b = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f); return true;
				case CapsuleCollider capsule:
					Vector3 size = Vector3.one * capsule.radius * 2f;
					// The capsule's long axis uses its height but never less than its diameter:
					// radius 0.3 and height 0.4 give 0.6.
					size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
					b = new Bounds(capsule.center, size);
					return true;
				case MeshCollider mesh when mesh.sharedMesh != null: b = mesh.sharedMesh.bounds; return true;
				// Mesh colliders without a mesh and all other collider types give no bounds, and
				// Measure skips them.
				default: b = default; return false;
			}
		}

		public override string ToString() =>
			$"halfWidth={HalfWidth:F2} halfLength={HalfLength:F2} height={Height:F2} bottomY={BottomY:F2}";
	}
}
