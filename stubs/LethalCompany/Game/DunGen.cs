// Stand-in for DunGen (the game's dungeon generator): a runtime dungeon whose generator reports its status steps.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen
{
	public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, PostProcessing, Complete, Failed }

	public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

	public partial class RuntimeDungeon : MonoBehaviour
	{
		public DungeonGenerator Generator = new DungeonGenerator();
		public GameObject Root;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Generate()
		{
			Generator.Root = Root != null ? Root : gameObject;
			if (!Generator.IsGenerating) Generator.Generate();
		}
	}

	public partial class DungeonGenerator
	{
		public GameObject Root;
		public float LengthMultiplier = 1f;
		public bool RestrictDungeonToBounds;
		public GenerationStatus Status { get; private set; }
		public bool IsGenerating { get; private set; }
		public Dungeon CurrentDungeon { get; private set; }
		public event GenerationStatusDelegate OnGenerationStatusChanged;
#pragma warning disable CS0067
		public event Action Retrying;
#pragma warning restore CS0067

		// Builds an empty dungeon object under Root: the host places the generated tiles (it stands in for the
		// tile prefabs of a dungeon flow). Every attempt succeeds, so Retrying is never raised here.
		public bool Generate()
		{
			IsGenerating = true;
			if (CurrentDungeon != null) UnityEngine.Object.Destroy(CurrentDungeon.gameObject);
			ChangeStatus(GenerationStatus.PreProcessing);
			var dungeon = new GameObject("Dungeon");
			if (Root != null) dungeon.transform.SetParent(Root.transform, false);
			CurrentDungeon = dungeon.AddComponent<Dungeon>();
			ChangeStatus(GenerationStatus.TileInjection);
			ChangeStatus(GenerationStatus.MainPath);
			ChangeStatus(GenerationStatus.Branching);
			ChangeStatus(GenerationStatus.PostProcessing);
			IsGenerating = false;
			ChangeStatus(GenerationStatus.Complete);
			return true;
		}

		private void ChangeStatus(GenerationStatus status)
		{
			if (Status == status) return;
			Status = status;
			OnGenerationStatusChanged?.Invoke(this, status);
		}
	}

	public partial class Dungeon : MonoBehaviour { }
}
