using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace CircusLabyrinth;

/// <summary>
/// Parses the character file. Every count is bounded, non-finite floats are rejected, and any bytes
/// left after the last clip fail the load.
/// </summary>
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

	private static int Count(BinaryReader r, int limit)
	{
		int num = r.ReadInt32();
		if (num < 0 || num > limit)
		{
			throw new InvalidDataException("Character count out of range: " + num);
		}
		return num;
	}

	private static string Text(BinaryReader r)
	{
		int num = Count(r, 4096);
		byte[] array = r.ReadBytes(num);
		if (array.Length != num)
		{
			throw new EndOfStreamException();
		}
		return System.Text.Encoding.UTF8.GetString(array);
	}

	private static float[] Floats(BinaryReader r, int n)
	{
		float[] array = new float[n];
		for (int i = 0; i < n; i++)
		{
			array[i] = r.ReadSingle();
			if (float.IsNaN(array[i]) || float.IsInfinity(array[i]))
			{
				throw new InvalidDataException("Non-finite character value");
			}
		}
		return array;
	}

	public static CharacterAssetData Read(string path)
	{
		using FileStream fileStream = File.OpenRead(path);
		using BinaryReader r = new BinaryReader(fileStream);
		// Only this header value with version 1 is accepted.
		if (r.ReadUInt32() != 910906179 || r.ReadInt32() != 1)
		{
			throw new InvalidDataException("Unsupported character format");
		}
		CharacterAssetData characterAssetData = new CharacterAssetData
		{
			Key = Text(r)
		};
		int num = Count(r, 256);
		// Rigs with fewer than 15 bones are rejected.
		if (num < 15)
		{
			throw new InvalidDataException("Character has no articulated rig");
		}
		characterAssetData.BoneNames = new string[num];
		characterAssetData.Parents = new int[num];
		characterAssetData.LocalPositions = new float[num][];
		characterAssetData.BindPositions = new float[num][];
		for (int i = 0; i < num; i++)
		{
			characterAssetData.BoneNames[i] = Text(r);
			characterAssetData.Parents[i] = r.ReadInt32();
			// Each parent must come before its child, with -1 marking a root. This lets the
			// hierarchy be built in one forward pass.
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
		characterAssetData.Lods = new CharacterMeshData[Count(r, 4)];
		// A character needs between 2 and 4 LODs.
		if (characterAssetData.Lods.Length < 2)
		{
			throw new InvalidDataException("Character requires distance LODs");
		}
		for (int k = 0; k < characterAssetData.Lods.Length; k++)
		{
			int num2 = Count(r, 100000);
			int num3 = Count(r, 32);
			// Each vertex stores 8 floats, 4 bone indices and 4 weights.
			CharacterMeshData characterMeshData = new CharacterMeshData
			{
				Vertices = new float[num2 * 8],
				Bones = new ushort[num2 * 4],
				Weights = new float[num2 * 4],
				Materials = new int[num3],
				Indices = new int[num3][]
			};
			for (int l = 0; l < num2; l++)
			{
				Array.Copy(Floats(r, 8), 0, characterMeshData.Vertices, l * 8, 8);
				for (int m = 0; m < 4; m++)
				{
					ushort num4 = r.ReadUInt16();
					if (num4 >= num)
					{
						throw new InvalidDataException("Invalid skin bone");
					}
					characterMeshData.Bones[l * 4 + m] = num4;
				}
				float[] array = Floats(r, 4);
				float num5 = 0f;
				for (int n = 0; n < 4; n++)
				{
					if (array[n] < 0f || array[n] > 1f)
					{
						throw new InvalidDataException("Invalid skin weight");
					}
					characterMeshData.Weights[l * 4 + n] = array[n];
					num5 += array[n];
				}
				// The four weights must sum to 1 within 0.002.
				if (Math.Abs(num5 - 1f) > 0.002)
				{
					throw new InvalidDataException("Unnormalized skin weights");
				}
			}
			for (int num6 = 0; num6 < num3; num6++)
			{
				characterMeshData.Materials[num6] = r.ReadInt32();
				if (characterMeshData.Materials[num6] < 0 || characterMeshData.Materials[num6] >= characterAssetData.Materials.Length)
				{
					throw new InvalidDataException("Invalid skin material");
				}
				int[] array2 = new int[Count(r, 300000)];
				if (array2.Length % 3 != 0)
				{
					throw new InvalidDataException("Non-triangular skin");
				}
				for (int num7 = 0; num7 < array2.Length; num7++)
				{
					array2[num7] = r.ReadInt32();
					if (array2[num7] < 0 || array2[num7] >= num2)
					{
						throw new InvalidDataException("Invalid skin index");
					}
				}
				characterMeshData.Indices[num6] = array2;
			}
			characterAssetData.Lods[k] = characterMeshData;
		}
		characterAssetData.Clips = new CharacterClipData[Count(r, 8)];
		for (int num8 = 0; num8 < characterAssetData.Clips.Length; num8++)
		{
			CharacterClipData characterClipData = new CharacterClipData
			{
				Name = Text(r),
				Duration = Floats(r, 1)[0],
				Frames = Count(r, 600)
			};
			if (characterClipData.Frames < 2 || characterClipData.Duration <= 0f || characterClipData.Duration > 30f)
			{
				throw new InvalidDataException("Invalid animation duration");
			}
			// Each frame holds 3 floats plus 4 per bone. With 20 bones and 60 frames that is 60 ×
			// 83 = 4980 floats.
			characterClipData.Samples = Floats(r, characterClipData.Frames * (3 + num * 4));
			characterAssetData.Clips[num8] = characterClipData;
		}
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
/// <summary>
/// A closed patrol loop that visits every reachable cell on every floor, sampled by distance.
/// </summary>
public sealed class CircusCaineRoute
{
	public const float Height = 2.1f;

	public const float BodyRadius = 0.4f;

	public readonly CaineWaypoint[] Points;

	public readonly int[] CoveredCells;

	public readonly double Length;

	private readonly double[] starts;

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

		public CaineWaypoint[] Points;

		public Node Other(Node n)
		{
			if (!(n != A))
			{
				return B;
			}
			return A;
		}
	}

	private sealed class Floor
	{
		public Node Root;

		public List<Node> Tour;

		public int Cursor;

		public bool Covered;
	}

	public CircusCaineRoute(MazeStack stack)
	{
		Floor[] array = new Floor[stack.Count];
		CoveredCells = new int[stack.Count];
		for (int i = 0; i < stack.Count; i++)
		{
			array[i] = BuildFloor(stack, i, out CoveredCells[i]);
		}
		List<CaineWaypoint> list = new List<CaineWaypoint>();
		Add(list, new CaineWaypoint(array[0].Root.Position));
		List<int> list2 = new List<int>();
		for (int j = 0; j < stack.Count; j++)
		{
			list2.Add(j);
		}
		// Floors are visited up and then back down without repeating the ends. For 4 floors the
		// order is 0,1,2,3,2,1, and the closing Stairs call returns to floor 0.
		for (int num = stack.Count - 2; num > 0; num--)
		{
			list2.Add(num);
		}
		int position = 0;
		do
		{
			foreach (int item in list2)
			{
				Stairs(list, position, item);
				position = item;
				Floor floor = array[item];
				// A finished tour restarts from its beginning.
				if (floor.Cursor == floor.Tour.Count - 1)
				{
					floor.Cursor = 0;
				}
				ToNode(list, floor.Tour[floor.Cursor]);
				// Each visit covers at most 24 tour steps, then walks back to the root through
				// parents. The next Stairs call therefore always starts from the stair cell.
				int num2 = Math.Min(floor.Cursor + 24, floor.Tour.Count - 1);
				for (int k = floor.Cursor + 1; k <= num2; k++)
				{
					Traverse(list, floor.Tour[k - 1], floor.Tour[k]);
				}
				floor.Cursor = num2;
				floor.Covered |= num2 == floor.Tour.Count - 1;
				for (Node node2 = floor.Tour[num2]; node2.Parent != null; node2 = node2.Parent)
				{
					Traverse(list, node2, node2.Parent);
				}
			}
			// The whole up-and-down sweep repeats until every floor's tour has reached its end.
			bool flag = true;
			foreach (Floor item2 in array)
			{
				flag &= item2.Covered;
			}
			if (!flag)
			{
				continue;
			}
			break;
		}
		while (true);
		Stairs(list, position, 0);
		Add(list, new CaineWaypoint(array[0].Root.Position));
		Points = list.ToArray();
		starts = new double[Points.Length];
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

	private static Vector3 Cell(MazeStack stack, int f, int c)
	{
		MazeLayout mazeLayout = stack.Floors[f];
		// Cells are 7 units apart and centred on the floor, and floors are 12 units apart. For
		// width 9, cell 0 has x = (0 − 4) × 7 = −28.
		return new Vector3((float)((c % mazeLayout.Width - mazeLayout.Width / 2) * 7), f * 12f, (float)((c / mazeLayout.Width - mazeLayout.Height / 2) * 7));
	}

	private static Floor BuildFloor(MazeStack stack, int f, out int covered)
	{
		void Link(Node lr, Node ls, CaineWaypoint[] points)
		{
			Edge lt2 = new Edge
			{
				A = lr,
				B = ls,
				Points = points
			};
			lr.Edges.Add(lt2);
			ls.Edges.Add(lt2);
		}
		MazeLayout mazeLayout = stack.Floors[f];
		Dictionary<int, Node> dictionary = new Dictionary<int, Node>();
		for (int i = 0; i < mazeLayout.Openings.Length; i++)
		{
			// Connector-room cells are excluded except the stair cell, and hazard cells are always
			// excluded.
			if ((stack.ConnectorRoom(f, i) == 0 || i == stack.StairCell(f)) && !stack.IsHazardCell(f, i))
			{
				dictionary.Add(i, new Node
				{
					Cell = i,
					Position = Cell(stack, f, i)
				});
			}
		}
		foreach (Node value in dictionary.Values)
		{
			// Only directions 0 and 1 are checked from each cell, so each passage is linked once.
			for (int j = 0; j < 2; j++)
			{
				int num = mazeLayout.Neighbour(value.Cell, j);
				if ((mazeLayout.Openings[value.Cell] & (1 << j)) != 0 && dictionary.TryGetValue(num, out var value2))
				{
					Link(value, value2, new CaineWaypoint[2]
					{
						new CaineWaypoint(value.Position),
						new CaineWaypoint(value2.Position)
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
			int key = mazeLayout.Neighbour(hazard.NearCell, hazard.Direction);
			if (!dictionary.TryGetValue(key, out var value3))
			{
				throw new InvalidOperationException("Caine parkour approach is not solid.");
			}
			Vector3 vector = (Cell(stack, f, hazard.Cell) + Cell(stack, f, hazard.NearCell)) * 0.5f;
			Quaternion quaternion = Quaternion.Euler(0f, (float)((hazard.Direction * 90 + 180) % 360), 0f);
			List<CaineWaypoint> list = new List<CaineWaypoint>
			{
				new CaineWaypoint(value3.Position),
				new CaineWaypoint(vector + quaternion * new Vector3(0f, 0f, (float)(-hazard.Length) * 0.5f + 0.5f))
			};
			foreach (Vector3 item in CircusGeometry.ParkourSteps(hazard))
			{
				list.Add(new CaineWaypoint(vector + quaternion * item, jump: true));
			}
			Vector3 vector2 = vector + quaternion * new Vector3(0f, 0f, (float)hazard.Length * 0.5f - ((hazard.LandingCell < 0) ? 1.25f : 0.85f));
			list.Add(new CaineWaypoint(vector2, jump: true));
			Node value4;
			if (hazard.LandingCell >= 0)
			{
				if (!dictionary.TryGetValue(hazard.LandingCell, out value4))
				{
					throw new InvalidOperationException("Caine parkour destination is not solid.");
				}
				list.Add(new CaineWaypoint(value4.Position));
			}
			else
			{
				// A parkour run with no landing cell ends at a synthetic node numbered 10000 + Id.
				// Such nodes are left out of the covered count.
				value4 = new Node
				{
					Cell = 10000 + hazard.Id,
					Position = vector2
				};
				dictionary.Add(value4.Cell, value4);
			}
			Link(value3, value4, list.ToArray());
		}
		Node node = dictionary[stack.StairCell(f)];
		HashSet<Node> hashSet = new HashSet<Node> { node };
		Queue<Node> queue = new Queue<Node>();
		queue.Enqueue(node);
		while (queue.Count > 0)
		{
			Node n = queue.Dequeue();
			foreach (Edge edge in n.Edges)
			{
				Node node2 = edge.Other(n);
				if (hashSet.Add(node2))
				{
					node2.Parent = n;
					queue.Enqueue(node2);
				}
			}
		}
		// Every node must be reachable from the stair cell, or the tour could not cover it.
		if (hashSet.Count != dictionary.Count)
		{
			throw new InvalidOperationException("Caine cannot reach every solid maze cell on floor " + f);
		}
		covered = 0;
		foreach (Node value5 in dictionary.Values)
		{
			if (value5.Cell < 10000)
			{
				covered++;
			}
		}
		// Shuffling with the floor's seed makes the tour the same for a given layout.
		System.Random random = new System.Random(mazeLayout.Seed ^ 0x4351494E);
		foreach (Node value6 in dictionary.Values)
		{
			for (int num2 = value6.Edges.Count - 1; num2 > 0; num2--)
			{
				int index = random.Next(num2 + 1);
				Edge value7 = value6.Edges[num2];
				value6.Edges[num2] = value6.Edges[index];
				value6.Edges[index] = value7;
			}
		}
		// This is an iterative depth-first walk that also records each backtrack step. Consecutive
		// tour entries are therefore always linked by an edge.
		List<Node> list2 = new List<Node> { node };
		hashSet = new HashSet<Node> { node };
		Stack<Node> stack2 = new Stack<Node>();
		stack2.Push(node);
		while (stack2.Count > 0)
		{
			Node node3 = stack2.Peek();
			Node node4 = null;
			foreach (Edge edge2 in node3.Edges)
			{
				if (!hashSet.Contains(edge2.Other(node3)))
				{
					node4 = edge2.Other(node3);
					break;
				}
			}
			if (node4 != null)
			{
				hashSet.Add(node4);
				list2.Add(node4);
				stack2.Push(node4);
				continue;
			}
			stack2.Pop();
			if (stack2.Count > 0)
			{
				list2.Add(stack2.Peek());
			}
		}
		return new Floor
		{
			Root = node,
			Tour = list2
		};
	}

	private static void Add(List<CaineWaypoint> list, CaineWaypoint point)
	{
		// Points closer than 0.0001 to the previous one are dropped, so there are no zero-length
		// segments.
		if (list.Count == 0 || Vector3.Distance(list[list.Count - 1].Position, point.Position) > 0.0001f)
		{
			list.Add(point);
		}
	}

	private static void Traverse(List<CaineWaypoint> list, Node from, Node to)
	{
		Edge edge = null;
		foreach (Edge edge2 in from.Edges)
		{
			if (edge2.Other(from) == to)
			{
				edge = edge2;
				break;
			}
		}
		if (edge == null)
		{
			throw new InvalidOperationException("Caine tour left the maze graph.");
		}
		bool flag = edge.A == from;
		int num = edge.Points.Length;
		for (int i = 1; i < num; i++)
		{
			// The jump flag belongs to a segment's end point. When walking an edge backwards, the
			// flag is taken from the point that ended the same segment going forwards.
			CaineWaypoint point = edge.Points[flag ? i : (num - 1 - i)];
			if (!flag)
			{
				point.Jump = edge.Points[num - i].Jump;
			}
			Add(list, point);
		}
	}

	private static void ToNode(List<CaineWaypoint> list, Node node)
	{
		List<Node> list2 = new List<Node> { node };
		while (node.Parent != null)
		{
			node = node.Parent;
			list2.Add(node);
		}
		for (int num = list2.Count - 1; num > 0; num--)
		{
			Traverse(list, list2[num], list2[num - 1]);
		}
	}

	private static void Stairs(List<CaineWaypoint> route, int from, int to)
	{
		while (from != to)
		{
			// One flight links floor num to the floor above it. It is walked forwards going up and
			// reversed going down.
			float num = (float)Math.Min(from, from + ((to > from) ? 1 : (-1))) * 12f;
			Vector3[] array = new Vector3[10]
			{
				new Vector3(-35f, num, -14f),
				new Vector3(-40f, num, -14f),
				new Vector3(-40f, num, -10.5f),
				new Vector3(-40f, num + 6f, 10.5f),
				new Vector3(-40f, num + 6f, 13f),
				new Vector3(-30f, num + 6f, 13f),
				new Vector3(-30f, num + 6f, 10.5f),
				new Vector3(-30f, num + 12f, -10.5f),
				new Vector3(-30f, num + 12f, -14f),
				new Vector3(-35f, num + 12f, -14f)
			};
			bool flag = to > from;
			for (int i = 1; i < array.Length; i++)
			{
				Add(route, new CaineWaypoint(array[flag ? i : (array.Length - 1 - i)]));
			}
			from += (flag ? 1 : (-1));
		}
	}

	public CaineRoutePose Sample(double elapsed, float speed)
	{
		// The double modulo also wraps negative distances into 0..Length.
		double num = (elapsed * (double)speed % Length + Length) % Length;
		int num2 = 0;
		int num3 = starts.Length - 1;
		// Binary search finds the segment where starts[lo] ≤ distance < starts[hi].
		while (num2 + 1 < num3)
		{
			int num4 = (num2 + num3) / 2;
			if (starts[num4] <= num)
			{
				num2 = num4;
			}
			else
			{
				num3 = num4;
			}
		}
		float num5 = (float)((num - starts[num2]) / (starts[num2 + 1] - starts[num2]));
		Vector3 position = Points[num2].Position;
		Vector3 position2 = Points[num2 + 1].Position;
		Vector3 position3 = Vector3.Lerp(position, position2, num5);
		bool jump = Points[num2 + 1].Jump;
		if (jump)
		{
			// Adds a parabolic hop that peaks at the midpoint: 4 × 0.5 × 0.5 × 0.7 = 0.7 units.
			position3.y += 4f * num5 * (1f - num5) * 0.7f;
		}
		return new CaineRoutePose
		{
			Position = position3,
			Direction = (position2 - position).normalized,
			Airborne = jump
		};
	}

	public static float SpeedFromPlayer(float movementSpeed)
	{
		if (float.IsNaN(movementSpeed) || float.IsInfinity(movementSpeed) || movementSpeed <= 0f)
		{
			movementSpeed = 4.6f;
		}
		// Invalid or non-positive speeds fall back to 4.6. That gives 4.6 × 2.25 × 1.1 = 11.385,
		// clamped to 1–60, then × 0.9 ≈ 10.25.
		return Mathf.Clamp(movementSpeed * 2.25f * 1.1f, 1f, 60f) * 0.9f;
	}
}
public sealed class CircusCaineEncounter
{
	public const float Radius = 6f;

	public const float HoldSeconds = 6f;

	private double until = -1.0;

	/// <summary>
	/// A crossing inside the radius holds the encounter for 6 s. Leaving the radius clears it at
	/// once.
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
			until = clock + 6.0;
		}
		return clock < until;
	}
}
