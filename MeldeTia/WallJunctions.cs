using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
	/// <summary>
	/// Connectivity-aware joint geometry for walls.
	/// </summary>
	public class WallJunctions
	{
		public struct Corners
		{
			public Vector3 OuterA;
			public Vector3 InnerA;
			public Vector3 OuterB;
			public Vector3 InnerB;
		}

		public struct Filler
		{
			public List<Vector3> Ring;
			public List<WallNodeConnection> Walls;
		}

		private const float ParallelEpsilon = 1e-5f;
		private const float DuplicateEpsilon = 1e-6f;

		private readonly Dictionary<WallNodeConnection, Corners> _corners = new Dictionary<WallNodeConnection, Corners>();
		private readonly List<Filler> _fillers = new List<Filler>();

		public WallJunctions(WallSystem walls, float halfThickness, float miterLimit)
		{
			Compute(walls, halfThickness, miterLimit);
		}

		public bool TryGet(WallNodeConnection connection, out Corners corners)
		{
			return _corners.TryGetValue(connection, out corners);
		}

		public IReadOnlyList<Filler> JunctionFillers { get { return _fillers; } }

		private void Compute(WallSystem walls, float halfThickness, float miterLimit)
		{
			// 1) Incident walls per node, each with its direction pointing away from the node.
			Dictionary<WallNode, List<Incident>> incident = new Dictionary<WallNode, List<Incident>>();
			foreach (WallNodeConnection connection in walls.Connections)
			{
				Vector3 diff = connection.NodeB.Position - connection.NodeA.Position;
				// Zero-length walls have no direction, so they are skipped rather than normalized.
				if (diff.sqrMagnitude < Mathf.Epsilon)
				{
					continue;
				}
				Vector3 ab = diff.normalized;
				AddIncident(incident, connection.NodeA, connection, ab);
				AddIncident(incident, connection.NodeB, connection, -ab);
			}

			// 2) Per-radial boundary endpoint positions, keyed by (node, connection).
			Dictionary<(WallNode, WallNodeConnection), Vector3> left
				= new Dictionary<(WallNode, WallNodeConnection), Vector3>();
			Dictionary<(WallNode, WallNodeConnection), Vector3> right
				= new Dictionary<(WallNode, WallNodeConnection), Vector3>();

			foreach (KeyValuePair<WallNode, List<Incident>> entry in incident)
			{
				WallNode node = entry.Key;
				List<Incident> incidentWalls = entry.Value;
				incidentWalls.Sort((Incident x, Incident y) => x.Angle.CompareTo(y.Angle));
				Vector3 n = node.Position;
				// A wall end with no neighbour gets a square end offset by halfThickness on each
				// side.
				if (incidentWalls.Count == 1)
				{
					Vector3 perp = LeftPerp(incidentWalls[0].Direction);
					left[(node, incidentWalls[0].Connection)]
						= n + perp * halfThickness;
					right[(node, incidentWalls[0].Connection)]
						= n - perp * halfThickness;
					continue;
				}
				for (int i = 0; i < incidentWalls.Count; i++)
				{
					Incident current = incidentWalls[i];
					// Sorted by ascending Atan2 angle, so index i+1 is the next wall
					// counter-clockwise, wrapping to index 0 after the last.
					Incident next = incidentWalls[(i + 1) % incidentWalls.Count]; // CCW order: each left
					// boundary borders the next wall ccw of that left boundary.
					Vector3 cornerLeft;
					Vector3 cornerRight;
					Miter(n, current.Direction, next.Direction, halfThickness, miterLimit,
						out cornerLeft, out cornerRight);
					left[(node, current.Connection)]
						= cornerLeft;
					// Each pass writes this wall's left corner and the next wall's right corner,
					// so every key at a node with two or more walls gets one left and one right
					// entry by the end of the loop.
					right[(node, next.Connection)]
						= cornerRight;
				}
				if (incidentWalls.Count >= 3)
				{
					AddFiller(incidentWalls, node, left, right);
				}
			}

			// 3) Final per-wall corners.
			foreach (WallNodeConnection connection in walls.Connections)
			{
				(WallNode, WallNodeConnection) keyA
					= (connection.NodeA, connection);
				(WallNode, WallNodeConnection) keyB
					= (connection.NodeB, connection);
				// Zero-length walls were never added to incident, so they have no keys and get no
				// corners; TryGet returns false for them.
				if (!left.ContainsKey(keyA) || !left.ContainsKey(keyB))
				{
					continue;
				}
				// The left of the radial at B lies on the opposite side from the left at A,
				// because the direction at B is reversed; hence OuterB takes right[keyB] and
				// InnerB takes left[keyB].
				_corners[connection] = new Corners
				{
					OuterA = left[keyA],
					InnerA = right[keyA],
					OuterB = right[keyB],
					InnerB = left[keyB]
				};
			}
		}

		/// <summary>
		/// Polygonal filler ring at a junction: right boundary of each incident wall, then
		/// its left boundary, walked in counter-clockwise order. Rings with fewer than
		/// three distinct points are skipped.
		/// </summary>
		private void AddFiller(List<Incident> incidentWalls, WallNode node,
			Dictionary<(WallNode, WallNodeConnection), Vector3> left,
			Dictionary<(WallNode, WallNodeConnection), Vector3> right)
		{
			List<Vector3> ring = new List<Vector3>(incidentWalls.Count * 2);
			List<WallNodeConnection> walls = new List<WallNodeConnection>(incidentWalls.Count);
			foreach (Incident incidentWall in incidentWalls)
			{
				WallNodeConnection connection = incidentWall.Connection;
				AddUnique(ring, right[(node, connection)]);
				AddUnique(ring, left[(node, connection)]);
				walls.Add(connection);
			}
			// Shared miter points make consecutive ring points coincide; AddUnique drops those,
			// and this drops a closing point equal to the first, e.g. six points become three when
			// all three joins are mitered.
			if (ring.Count >= 3 && (ring[0] - ring[ring.Count - 1]).sqrMagnitude < DuplicateEpsilon)
			{
				ring.RemoveAt(ring.Count - 1);
			}
			if (ring.Count >= 3)
			{
				_fillers.Add(new Filler { Ring = ring, Walls = walls });
			}
		}

		private static void AddUnique(List<Vector3> ring, Vector3 point)
		{
			if (ring.Count == 0 || (ring[ring.Count - 1] - point).sqrMagnitude > DuplicateEpsilon)
			{
				ring.Add(point);
			}
		}

		private static void AddIncident(Dictionary<WallNode, List<Incident>> incident, WallNode node,
			WallNodeConnection connection, Vector3 direction)
		{
			List<Incident> list;
			if (!incident.TryGetValue(node, out list))
			{
				list = new List<Incident>();
				incident.Add(node, list);
			}
			list.Add(new Incident
			{
				Connection = connection,
				Direction = direction,
				Angle = Mathf.Atan2(direction.z, direction.x)
			});
		}

		/// <summary>
		/// Miter join between consecutive incident walls (ccw-adjacent left of dirA,
		/// right of dirB), shared by both walls when the miter length is within the limit
		/// (miterLimit times the wall thickness), so the corner reads as a clean point; a bevel
		/// otherwise covers sharp or near-parallel turns.
		/// </summary>
		private static void Miter(Vector3 n, Vector3 dirA, Vector3 dirB,
			float halfThickness, float miterLimit,
			out Vector3 aLeft, out Vector3 bRight)
		{
			Vector3 point1 = n + LeftPerp(dirA) * halfThickness;
			Vector3 point2 = n - LeftPerp(dirB) * halfThickness;
			Vector3 intersection;
			if (TryIntersect(point1, dirA, point2, dirB, out intersection)
				&& (intersection - n).magnitude <= miterLimit * (halfThickness * 2f))
			{
				aLeft = intersection;
				bRight = intersection;
				return;
			}
			// On a bevel the two walls keep separate offset points, and the gap between them at a
			// junction of three or more walls is covered by the filler ring.
			aLeft = point1;
			bRight = point2;
		}

		private static bool TryIntersect(Vector3 p1, Vector3 d1, Vector3 p2, Vector3 d2, out Vector3 result)
		{
			// This is the 2D cross product in the XZ plane; near zero means the offset lines are
			// parallel, as for walls continuing straight on or doubling back.
			float det = d1.x * d2.z - d1.z * d2.x;
			if (Mathf.Abs(det) < ParallelEpsilon)
			{
				result = p1;
				return false;
			}
			Vector3 diff = p2 - p1;
			// Solves p1 + d1*t = p2 + d2*s for t by Cramer's rule in XZ; the Y of the result comes
			// from p1 and d1.
			float t = (diff.x * d2.z - diff.z * d2.x) / det;
			result = p1 + d1 * t;
			return true;
		}

		private static Vector3 LeftPerp(Vector3 direction)
		{
			// Rotates 90 degrees counter-clockwise about Y in the XZ plane, keeping unit length
			// for unit input.
			return new Vector3(-direction.z, 0f, direction.x);
		}

		private struct Incident
		{
			public WallNodeConnection Connection;
			public Vector3 Direction;
			public float Angle;
		}
	}
}
