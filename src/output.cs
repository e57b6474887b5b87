/*
 * Holds planned path data and draws it in the scene for debugging. Waypoint carries a position,
 * stairs, choke and door flags, and a Room value the constructor sets to 2. PlanResult bundles a
 * path with partial, error, failure-point and too-narrow information. PathDebugDraw owns a root
 * object holding a green line through the waypoints, yellow markers for stairs points, red markers
 * for choke points and a cyan lookahead sphere. SetPath rebuilds the markers on each call,
 * SetLookahead moves the sphere, and Destroy removes the root with everything parented under it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CartPilot
{
	internal struct Waypoint
	{
		public Waypoint(Vector3 pos)
		{
			Pos = pos;
			Stairs = Choke = Door = false;
			Room = 2f;
		}

		public Vector3 Pos;
		public bool Stairs;
		public bool Choke;
		public bool Door;
		public float Room;
	}

	internal class PlanResult
	{
		public List<Waypoint> Path;
		public bool Partial = false;
		public string Error;
		public Vector3? FailPoint;
		public bool TooNarrow;
	}

	/// <summary>
	/// Shows the planned waypoint path and the current lookahead point.
	/// </summary>
	internal class PathDebugDraw
	{
		internal PathDebugDraw()
		{
			// The material is static, so all drawers share it and only the first constructor
			// creates it; Sprites/Default is used when Hidden/Internal-Colored is not found.
			if (mat == null)
			{
				mat = new Material(Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default"));
			}

			root = new GameObject("CartPilot Debug");
			line = root.AddComponent<LineRenderer>();
			line.material = mat;
			line.widthMultiplier = 0.06f;
			line.startColor = line.endColor = Color.green;
			line.positionCount = 0;
			lookahead = Marker(Color.cyan, 0.25f);
		}

		internal void SetPath(List<Waypoint> path)
		{
			// Old markers and their per-marker material copies are destroyed before the new path
			// is drawn, so repeated calls do not pile up objects.
			foreach (GameObject old in markers)
			{
				UnityEngine.Object.Destroy(old.GetComponent<Renderer>().material);
				UnityEngine.Object.Destroy(old);
			}

			markers.Clear();
			// With debug drawing off or no path, Clear also empties the line and hides the
			// lookahead.
			if (!Cfg.DebugDraw.Value || path == null)
			{
				Clear();
				return;
			}

			line.positionCount = path.Count;
			for (int i = 0; i < path.Count; i++)
			{
				line.SetPosition(i, path[i].Pos + Vector3.up * 0.15f);
				if (path[i].Stairs || path[i].Choke)
				{
					GameObject marker = Marker(path[i].Stairs ? Color.yellow : Color.red, 0.15f);
					marker.transform.position = path[i].Pos + Vector3.up * 0.15f;
					markers.Add(marker);
				}
			}
		}

		internal void SetLookahead(Vector3 p)
		{
			// Visibility follows the config on every call, so toggling DebugDraw shows or hides
			// the sphere without a new path.
			lookahead.SetActive(Cfg.DebugDraw.Value);
			lookahead.transform.position = p + Vector3.up * 0.15f;
		}

		internal void Clear()
		{
			line.positionCount = 0;
			lookahead.SetActive(false);
			foreach (GameObject marker in markers)
			{
				UnityEngine.Object.Destroy(marker.GetComponent<Renderer>().material);
				UnityEngine.Object.Destroy(marker);
			}

			markers.Clear();
		}

		internal void Destroy()
		{
			UnityEngine.Object.Destroy(root);
		}

		private GameObject Marker(Color c, float size)
		{
			GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			// Removing the collider keeps markers out of physics.
			UnityEngine.Object.Destroy(g.GetComponent<Collider>());
			g.transform.SetParent(root.transform);
			g.transform.localScale = Vector3.one * size;
			Renderer renderer = g.GetComponent<Renderer>();
			renderer.material = mat;
			// Reading renderer.material makes a per-marker copy, so each color stays separate from
			// the shared material; the copy is destroyed with its marker.
			renderer.material.color = c;
			return g;
		}

		private static Material mat;
		private readonly GameObject root;
		private readonly LineRenderer line;
		private readonly GameObject lookahead;
		private readonly List<GameObject> markers = new List<GameObject>();
	}
}
