/*
 * Loads a skinned character from a versioned binary file and rejects any value outside fixed
 * limits. It also plans the closed patrol path that CircusCaineRoute walks through a stack of maze
 * floors. Each floor becomes a graph of walkable cells plus parkour runs, with a breadth-first
 * parent tree rooted at its stair cell and a seeded depth-first tour. The constructor joins slices
 * of up to 24 tour steps with stair flights into one polyline. Sample turns elapsed time into a
 * pose along it by distance, and CircusCaineEncounter keeps a flag raised for six seconds after a
 * crossing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace CircusLabyrinth;

public sealed class CharacterAssetData
{
	public string Key;

	public string[] BoneNames;

	public int[] Parents;

	public float[][] LocalPositions;

	public float[][] BindPositions;

	public CharacterMaterialData[] Materials;

	public CharacterMeshData[] Lods;

	public CharacterClipData[] Clips;

	/// <summary>
	/// Reads a signed count and accepts only 0 to limit, so a corrupt length throws before it can
	/// size an array.
	/// </summary>
	private static int Count(BinaryReader r, int limit)
	{
		int count = r.ReadInt32();
		if (count < 0 || count > limit)
		{
			throw new InvalidDataException("Character count out of range: " + count);
		}
		return count;
	}

	/// <summary>
	/// A string is a count of at most 4096 followed by that many UTF-8 bytes, and a short read
	/// throws rather than returning a truncated string.
	/// </summary>
	private static string Text(BinaryReader r)
	{
		int length = Count(r, 4096);
		byte[] bytes = r.ReadBytes(length);
		if (bytes.Length != length)
		{
			throw new EndOfStreamException();
		}
		return System.Text.Encoding.UTF8.GetString(bytes);
	}

	/// <summary>
	/// Every float in the file passes through here, so no NaN or infinity reaches positions,
	/// weights, colours or samples.
	/// </summary>
	private static float[] Floats(BinaryReader r, int n)
	{
		float[] values = new float[n];
		for (int i = 0; i < n; i++)
		{
			values[i] = r.ReadSingle();
			if (float.IsNaN(values[i]) || float.IsInfinity(values[i]))
			{
				throw new InvalidDataException("Non-finite character value");
			}
		}
		return values;
	}

	/// <summary>
	/// Parses header, key, bones, materials, LODs and clips in that fixed order. Any mismatch
	/// throws InvalidDataException, so no partial result is returned.
	/// </summary>
	public static CharacterAssetData Read(string path)
	{
		using FileStream fileStream = File.OpenRead(path);
		using BinaryReader r = new BinaryReader(fileStream);
		if (r.ReadUInt32() != 910906179 || r.ReadInt32() != 1)
		{
			throw new InvalidDataException("Unsupported character format");
		}
		CharacterAssetData characterAssetData = new CharacterAssetData
		{
			Key = Text(r)
		};
		// Between 15 and 256 bones are accepted.
		int boneCount = Count(r, 256);
		if (boneCount < 15)
		{
			throw new InvalidDataException("Character has no articulated rig");
		}
		characterAssetData.BoneNames = new string[boneCount];
		characterAssetData.Parents = new int[boneCount];
		characterAssetData.LocalPositions = new float[boneCount][];
		characterAssetData.BindPositions = new float[boneCount][];
		for (int i = 0; i < boneCount; i++)
		{
			characterAssetData.BoneNames[i] = Text(r);
			characterAssetData.Parents[i] = r.ReadInt32();
			// A parent must be -1 or an earlier bone, so walking bones by index always meets a
			// parent before its children.
			if (characterAssetData.Parents[i] >= i || characterAssetData.Parents[i] < -1)
			{
				throw new InvalidDataException("Unordered character hierarchy");
			}
			characterAssetData.LocalPositions[i] = Floats(r, 3);
			characterAssetData.BindPositions[i] = Floats(r, 3);
		}
		characterAssetData.Materials = new CharacterMaterialData[Count(r, 32)];
		for (int j = 0; j < characterAssetData.Materials.Length; j++)
		{
			characterAssetData.Materials[j] = new CharacterMaterialData
			{
				Name = Text(r),
				Color = Floats(r, 4),
				Surface = Floats(r, 2),
				Albedo = Text(r),
				Normal = Text(r)
			};
		}
		// Count caps LODs at four and the next check rejects fewer than two.
		characterAssetData.Lods = new CharacterMeshData[Count(r, 4)];
		if (characterAssetData.Lods.Length < 2)
		{
			throw new InvalidDataException("Character requires distance LODs");
		}
		for (int k = 0; k < characterAssetData.Lods.Length; k++)
		{
			int vertexCount = Count(r, 100000);
			int submeshCount = Count(r, 32);
			// Data is kept in flat arrays, so vertex l uses Vertices[l*8..l*8+7] and Bones and
			// Weights[l*4..l*4+3].
			CharacterMeshData characterMeshData = new CharacterMeshData
			{
				Vertices = new float[vertexCount * 8],
				Bones = new ushort[vertexCount * 4],
				Weights = new float[vertexCount * 4],
				Materials = new int[submeshCount],
				Indices = new int[submeshCount][]
			};
			for (int l = 0; l < vertexCount; l++)
			{
				Array.Copy(Floats(r, 8), 0, characterMeshData.Vertices, l * 8, 8);
				for (int m = 0; m < 4; m++)
				{
					ushort bone = r.ReadUInt16();
					if (bone >= boneCount)
					{
						throw new InvalidDataException("Invalid skin bone");
					}
					characterMeshData.Bones[l * 4 + m] = bone;
				}
				float[] weights = Floats(r, 4);
				float weightSum = 0f;
				for (int n = 0; n < 4; n++)
				{
					if (weights[n] < 0f || weights[n] > 1f)
					{
						throw new InvalidDataException("Invalid skin weight");
					}
					characterMeshData.Weights[l * 4 + n] = weights[n];
					weightSum += weights[n];
				}
				// Each weight must lie in 0..1 and the four must sum to 1 within 0.002. For
				// example 0.5, 0.3, 0.2, 0 passes, while 0.5, 0.5, 0.1, 0 (sum 1.1) throws.
				if (Math.Abs(weightSum - 1f) > 0.002)
				{
					throw new InvalidDataException("Unnormalized skin weights");
				}
			}
			for (int submesh = 0; submesh < submeshCount; submesh++)
			{
				characterMeshData.Materials[submesh] = r.ReadInt32();
				if (characterMeshData.Materials[submesh] < 0 || characterMeshData.Materials[submesh] >= characterAssetData.Materials.Length)
				{
					throw new InvalidDataException("Invalid skin material");
				}
				// The index count must be a multiple of 3, and every index must name a vertex of
				// this LOD.
				int[] indices = new int[Count(r, 300000)];
				if (indices.Length % 3 != 0)
				{
					throw new InvalidDataException("Non-triangular skin");
				}
				for (int index = 0; index < indices.Length; index++)
				{
					indices[index] = r.ReadInt32();
					if (indices[index] < 0 || indices[index] >= vertexCount)
					{
						throw new InvalidDataException("Invalid skin index");
					}
				}
				characterMeshData.Indices[submesh] = indices;
			}
			characterAssetData.Lods[k] = characterMeshData;
		}
		characterAssetData.Clips = new CharacterClipData[Count(r, 8)];
		for (int c = 0; c < characterAssetData.Clips.Length; c++)
		{
			CharacterClipData characterClipData = new CharacterClipData
			{
				Name = Text(r),
				Duration = Floats(r, 1)[0],
				Frames = Count(r, 600)
			};
			// A clip needs 2 to 600 frames and a duration above 0 and at most 30 seconds.
			if (characterClipData.Frames < 2 || characterClipData.Duration <= 0f || characterClipData.Duration > 30f)
			{
				throw new InvalidDataException("Invalid animation duration");
			}
			// Each frame holds 3 floats plus 4 per bone. With 15 bones and 2 frames that is 2 * (3
			// + 60) = 126 floats.
			characterClipData.Samples = Floats(r, characterClipData.Frames * (3 + boneCount * 4));
			characterAssetData.Clips[c] = characterClipData;
		}
		// The file must end exactly after the last clip, and trailing bytes are a format error.
		if (fileStream.Position != fileStream.Length)
		{
			throw new InvalidDataException("Unexpected character trailing data");
		}
		return characterAssetData;
	}
}

public sealed class CharacterMaterialData
{
	public string Name;
	public string Albedo;
	public string Normal;
	public float[] Color;
	public float[] Surface;
}
public sealed class CharacterMeshData
{
	public float[] Vertices;
	public float[] Weights;
	public ushort[] Bones;
	public int[] Materials;
	public int[][] Indices;
}
public sealed class CharacterClipData
{
	public string Name;
	public float Duration;
	public int Frames;
	public float[] Samples;
}
/// <summary>
/// Jump marks the segment ending at this point as a hop, and Sample reads it from the segment's end
/// point.
/// </summary>
public struct CaineWaypoint
{
	public Vector3 Position;

	public bool Jump;

	public CaineWaypoint(Vector3 p, bool jump = false)
	{
		Position = p;
		Jump = jump;
	}
}
public sealed class CircusCaineRoute
{
	public const float Height = 2.1f;

	public const float BodyRadius = 0.4f;

	public readonly CaineWaypoint[] Points;

	/// <summary>
	/// CoveredCells[f] counts the real cell nodes on floor f, leaving out synthetic ledge nodes.
	/// </summary>
	public readonly int[] CoveredCells;

	public readonly double Length;

	/// <summary>
	/// starts[i] is the distance along the route to Points[i], starting from 0.
	/// </summary>
	private readonly double[] starts;

	/// <summary>
	/// Parent is the breadth-first link toward the floor's stair cell and is null only for the
	/// root.
	/// </summary>
	private sealed class Node
	{
		public int Cell;

		public Vector3 Position;

		public Node Parent;

		public readonly List<Edge> Edges = new List<Edge>();
	}

	private sealed class Edge
	{
		public Node A;

		public Node B;

		/// <summary>
		/// Points run from A's position to B's, and Traverse walks them backwards when starting
		/// from B.
		/// </summary>
		public CaineWaypoint[] Points;

		public Node Other(Node n)
		{
			if (n == A)
			{
				return B;
			}
			return A;
		}
	}

	/// <summary>
	/// Cursor is how far into Tour earlier visits got, and Covered turns true once a visit reaches
	/// the tour's last entry.
	/// </summary>
	private sealed class Floor
	{
		public Node Root;

		public List<Node> Tour;

		public int Cursor;

		public bool Covered;
	}

	/// <summary>
	/// Each floor visit walks from the stair cell to the cursor, takes up to 24 tour steps, then
	/// returns along parent links. Every floor change therefore starts and ends at a stair cell.
	/// </summary>
	public CircusCaineRoute(MazeStack stack)
	{
		Floor[] floors = new Floor[stack.Count];
		CoveredCells = new int[stack.Count];
		for (int i = 0; i < stack.Count; i++)
		{
			floors[i] = BuildFloor(stack, i, out CoveredCells[i]);
		}
		List<CaineWaypoint> route = new List<CaineWaypoint>();
		Add(route, new CaineWaypoint(floors[0].Root.Position));
		List<int> floorOrder = new List<int>();
		for (int j = 0; j < stack.Count; j++)
		{
			floorOrder.Add(j);
		}
		// The sweep goes up then back down without repeating the ends, so four floors give
		// 0,1,2,3,2,1.
		for (int i = stack.Count - 2; i > 0; i--)
		{
			floorOrder.Add(i);
		}
		int currentFloor = 0;
		do
		{
			foreach (int nextFloor in floorOrder)
			{
				Stairs(route, currentFloor, nextFloor);
				currentFloor = nextFloor;
				Floor floor = floors[nextFloor];
				// A tour finished on an earlier visit starts again from its beginning.
				if (floor.Cursor == floor.Tour.Count - 1)
				{
					floor.Cursor = 0;
				}
				ToNode(route, floor.Tour[floor.Cursor]);
				// A visit takes at most 24 tour steps. For example, a 60-entry tour is walked as
				// 0..24, 24..48 and 48..59 over three visits.
				int tourEnd = Math.Min(floor.Cursor + 24, floor.Tour.Count - 1);
				for (int k = floor.Cursor + 1; k <= tourEnd; k++)
				{
					Traverse(route, floor.Tour[k - 1], floor.Tour[k]);
				}
				floor.Cursor = tourEnd;
				floor.Covered |= tourEnd == floor.Tour.Count - 1;
				for (Node node = floor.Tour[tourEnd]; node.Parent != null; node = node.Parent)
				{
					Traverse(route, node, node.Parent);
				}
			}
			// Whole sweeps repeat until every floor has reached its tour end.
			bool allCovered = true;
			foreach (Floor floor in floors)
			{
				allCovered &= floor.Covered;
			}
			if (allCovered)
			{
				break;
			}
		}
		while (true);
		// The route closes at floor 0's stair cell so Sample can wrap from its end to its start.
		Stairs(route, currentFloor, 0);
		Add(route, new CaineWaypoint(floors[0].Root.Position));
		Points = route.ToArray();
		starts = new double[Points.Length];
		// Add has already dropped near-duplicate points, so each accumulated segment length is
		// positive.
		for (int l = 1; l < Points.Length; l++)
		{
			starts[l] = starts[l - 1] + (double)Vector3.Distance(Points[l - 1].Position, Points[l].Position);
		}
		Length = starts[starts.Length - 1];
		if (Length <= 0.0)
		{
			throw new InvalidOperationException("Caine has no patrol route.");
		}
	}

	/// <summary>
	/// Centres the grid on the origin, using column c % Width and row c / Width, each shifted by
	/// half the size with integer division. For example, Width 8 and c 10 give column 2, so x = (2
	/// - 4) * CellSize. y is the floor index times FloorSpacing.
	/// </summary>
	private static Vector3 Cell(MazeStack stack, int f, int c)
	{
		MazeLayout mazeLayout = stack.Floors[f];
		return new Vector3((c % mazeLayout.Width - mazeLayout.Width / 2) * CircusGeometry.CellSize, f * MazeStack.FloorSpacing, (c / mazeLayout.Width - mazeLayout.Height / 2) * CircusGeometry.CellSize);
	}

	private static Floor BuildFloor(MazeStack stack, int f, out int covered)
	{
		void Link(Node a, Node b, CaineWaypoint[] points)
		{
			Edge edge = new Edge
			{
				A = a,
				B = b,
				Points = points
			};
			a.Edges.Add(edge);
			b.Edges.Add(edge);
		}
		MazeLayout mazeLayout = stack.Floors[f];
		Dictionary<int, Node> nodes = new Dictionary<int, Node>();
		for (int i = 0; i < mazeLayout.Openings.Length; i++)
		{
			// Nodes are the cells outside connector rooms plus the stair cell, minus hazard cells.
			if ((stack.ConnectorRoom(f, i) == 0 || i == stack.StairCell(f)) && !stack.IsHazardCell(f, i))
			{
				nodes.Add(i, new Node
				{
					Cell = i,
					Position = Cell(stack, f, i)
				});
			}
		}
		foreach (Node current in nodes.Values)
		{
			// Only opening bits 0 and 1 are tested from each cell, and Link records each edge on
			// both of its nodes.
			for (int j = 0; j < 2; j++)
			{
				int neighbour = mazeLayout.Neighbour(current.Cell, j);
				if ((mazeLayout.Openings[current.Cell] & (1 << j)) != 0 && nodes.TryGetValue(neighbour, out var neighbourNode))
				{
					Link(current, neighbourNode, new CaineWaypoint[2]
					{
						new CaineWaypoint(current.Position),
						new CaineWaypoint(neighbourNode.Position)
					});
				}
			}
		}
		foreach (MazeHazardPlan hazard in stack.Hazards)
		{
			if (hazard.Floor != f || hazard.Kind != MazeHazardKind.Parkour)
			{
				continue;
			}
			// A run is entered from NearCell's neighbour in the hazard's direction, which must
			// already be a node.
			int key = mazeLayout.Neighbour(hazard.NearCell, hazard.Direction);
			if (!nodes.TryGetValue(key, out var approach))
			{
				throw new InvalidOperationException("Caine parkour approach is not solid.");
			}
			Vector3 centre = (Cell(stack, f, hazard.Cell) + Cell(stack, f, hazard.NearCell)) * 0.5f;
			// The yaw is Direction * 90 plus a half turn, so Direction 1 gives 270 degrees. Local
			// points along z from -Length/2 are rotated about the midpoint of the hazard and near
			// cells.
			Quaternion rotation = Quaternion.Euler(0f, (float)((hazard.Direction * 90 + 180) % 360), 0f);
			List<CaineWaypoint> waypoints = new List<CaineWaypoint>
			{
				new CaineWaypoint(approach.Position),
				new CaineWaypoint(centre + rotation * new Vector3(0f, 0f, -hazard.Length * 0.5f + 0.5f))
			};
			foreach (Vector3 step in CircusGeometry.ParkourSteps(hazard))
			{
				waypoints.Add(new CaineWaypoint(centre + rotation * step, jump: true));
			}
			// The last hop stops 0.85 before the run's far end when a landing cell follows, and
			// 1.25 before it otherwise.
			Vector3 end = centre + rotation * new Vector3(0f, 0f, hazard.Length * 0.5f - ((hazard.LandingCell < 0) ? 1.25f : 0.85f));
			waypoints.Add(new CaineWaypoint(end, jump: true));
			Node destination;
			if (hazard.LandingCell >= 0)
			{
				if (!nodes.TryGetValue(hazard.LandingCell, out destination))
				{
					throw new InvalidOperationException("Caine parkour destination is not solid.");
				}
				waypoints.Add(new CaineWaypoint(destination.Position));
			}
			else
			{
				// With no landing cell, the run ends at a dead-end node keyed 10000 + Id, which
				// the coverage count skips.
				destination = new Node
				{
					Cell = 10000 + hazard.Id,
					Position = end
				};
				nodes.Add(destination.Cell, destination);
			}
			Link(approach, destination, waypoints.ToArray());
		}
		// Breadth-first search from the stair cell gives each node a fewest-hops Parent, and any
		// node left unreached throws.
		Node root = nodes[stack.StairCell(f)];
		HashSet<Node> visited = new HashSet<Node> { root };
		Queue<Node> queue = new Queue<Node>();
		queue.Enqueue(root);
		while (queue.Count > 0)
		{
			Node n = queue.Dequeue();
			foreach (Edge edge in n.Edges)
			{
				Node next = edge.Other(n);
				if (visited.Add(next))
				{
					next.Parent = n;
					queue.Enqueue(next);
				}
			}
		}
		if (visited.Count != nodes.Count)
		{
			throw new InvalidOperationException("Caine cannot reach every solid maze cell on floor " + f);
		}
		covered = 0;
		foreach (Node node in nodes.Values)
		{
			if (node.Cell < 10000)
			{
				covered++;
			}
		}
		// Each node's edges are shuffled with a generator seeded from the layout seed, so the same
		// layout always gives the same tour.
		System.Random random = new System.Random(mazeLayout.Seed ^ 0x4351494E);
		foreach (Node node in nodes.Values)
		{
			for (int i = node.Edges.Count - 1; i > 0; i--)
			{
				int index = random.Next(i + 1);
				Edge swap = node.Edges[i];
				node.Edges[i] = node.Edges[index];
				node.Edges[index] = swap;
			}
		}
		// Depth-first walk that records a node on first entry and again whenever the walk backs up
		// to it, so consecutive entries always share an edge. A root R with leaves A and B gives
		// R, A, R, B, R.
		List<Node> tour = new List<Node> { root };
		visited = new HashSet<Node> { root };
		Stack<Node> path = new Stack<Node>();
		path.Push(root);
		while (path.Count > 0)
		{
			Node top = path.Peek();
			Node unvisited = null;
			foreach (Edge edge in top.Edges)
			{
				if (!visited.Contains(edge.Other(top)))
				{
					unvisited = edge.Other(top);
					break;
				}
			}
			if (unvisited != null)
			{
				visited.Add(unvisited);
				tour.Add(unvisited);
				path.Push(unvisited);
				continue;
			}
			path.Pop();
			if (path.Count > 0)
			{
				tour.Add(path.Peek());
			}
		}
		return new Floor
		{
			Root = root,
			Tour = tour
		};
	}

	private static void Add(List<CaineWaypoint> list, CaineWaypoint point)
	{
		// A point within 0.0001 of the previous one is dropped, which removes the repeat where
		// consecutive pieces join.
		if (list.Count == 0 || Vector3.Distance(list[list.Count - 1].Position, point.Position) > 0.0001f)
		{
			list.Add(point);
		}
	}

	private static void Traverse(List<CaineWaypoint> list, Node from, Node to)
	{
		Edge edge = null;
		foreach (Edge candidate in from.Edges)
		{
			if (candidate.Other(from) == to)
			{
				edge = candidate;
				break;
			}
		}
		if (edge == null)
		{
			throw new InvalidOperationException("Caine tour left the maze graph.");
		}
		// Point 0 is skipped because it equals the point the list already ends at.
		bool forward = edge.A == from;
		int count = edge.Points.Length;
		for (int i = 1; i < count; i++)
		{
			CaineWaypoint point = edge.Points[forward ? i : (count - 1 - i)];
			if (!forward)
			{
				// When reversed, point i takes the Jump flag from original index count - i, the
				// far end of the same physical segment. For example, count 4 and i 1 take point 2
				// with point 3's flag.
				point.Jump = edge.Points[count - i].Jump;
			}
			Add(list, point);
		}
	}

	private static void ToNode(List<CaineWaypoint> list, Node node)
	{
		// Collects the parent chain up to the root and walks it root first, so the list must
		// already end at the root.
		List<Node> path = new List<Node> { node };
		while (node.Parent != null)
		{
			node = node.Parent;
			path.Add(node);
		}
		for (int i = path.Count - 1; i > 0; i--)
		{
			Traverse(list, path[i], path[i - 1]);
		}
	}

	private static void Stairs(List<CaineWaypoint> route, int from, int to)
	{
		while (from != to)
		{
			// One flight climbs from height baseY to the floor above. It is walked forwards going up and
			// reversed going down.
			float baseY = Math.Min(from, from + ((to > from) ? 1 : (-1))) * MazeStack.FloorSpacing;
			// From 2 to 1, baseY is FloorSpacing, the same flight as 1 to 2, and index 0 is
			// skipped because the route already stands there.
			Vector3[] flight = new Vector3[10]
			{
				new Vector3(-35f, baseY, -14f),
				new Vector3(-40f, baseY, -14f),
				new Vector3(-40f, baseY, -10.5f),
				new Vector3(-40f, baseY + 6f, 10.5f),
				new Vector3(-40f, baseY + 6f, 13f),
				new Vector3(-30f, baseY + 6f, 13f),
				new Vector3(-30f, baseY + 6f, 10.5f),
				new Vector3(-30f, baseY + MazeStack.FloorSpacing, -10.5f),
				new Vector3(-30f, baseY + MazeStack.FloorSpacing, -14f),
				new Vector3(-35f, baseY + MazeStack.FloorSpacing, -14f)
			};
			bool up = to > from;
			for (int i = 1; i < flight.Length; i++)
			{
				Add(route, new CaineWaypoint(flight[up ? i : (flight.Length - 1 - i)]));
			}
			from += (up ? 1 : (-1));
		}
	}

	public CaineRoutePose Sample(double elapsed, float speed)
	{
		// Wraps the distance into 0..Length even for negative time, so Length 100 and -30 give 70.
		// The search then keeps starts[lo] <= distance < starts[hi].
		double distance = (elapsed * (double)speed % Length + Length) % Length;
		int lo = 0;
		int hi = starts.Length - 1;
		while (lo + 1 < hi)
		{
			int mid = (lo + hi) / 2;
			if (starts[mid] <= distance)
			{
				lo = mid;
			}
			else
			{
				hi = mid;
			}
		}
		float t = (float)((distance - starts[lo]) / (starts[lo + 1] - starts[lo]));
		Vector3 start = Points[lo].Position;
		Vector3 end = Points[lo + 1].Position;
		Vector3 position = Vector3.Lerp(start, end, t);
		bool jump = Points[lo + 1].Jump;
		if (jump)
		{
			// The hop adds 4t(1-t)*0.7, which is zero at both ends of the segment and 0.7 at its
			// middle.
			position.y += 4f * t * (1f - t) * 0.7f;
		}
		return new CaineRoutePose
		{
			Position = position,
			Direction = (end - start).normalized,
			Airborne = jump
		};
	}

	public static float SpeedFromPlayer(float movementSpeed)
	{
		// Invalid or non-positive speeds fall back to 4.6. Then 4.6 * 2.25 * 1.1 = 11.385, which
		// passes the 1..60 clamp, and times 0.9 gives about 10.25.
		if (float.IsNaN(movementSpeed) || float.IsInfinity(movementSpeed) || movementSpeed <= 0f)
		{
			movementSpeed = 4.6f;
		}
		return Mathf.Clamp(movementSpeed * 2.25f * 1.1f, 1f, 60f) * 0.9f;
	}
}
public sealed class CircusCaineEncounter
{
	public const float Radius = 6f;

	public const float HoldSeconds = 6f;

	private double until = -1.0;

	/// <summary>
	/// Leaving resets the deadline. Inside, each crossing moves it HoldSeconds ahead, and the
	/// result stays true until the clock passes it. Before any crossing, until is -1, so the result
	/// is false.
	/// </summary>
	public bool Tick(double clock, bool inside, bool crossing)
	{
		if (!inside)
		{
			until = -1.0;
			return false;
		}
		if (crossing)
		{
			until = clock + HoldSeconds;
		}
		return clock < until;
	}
}
