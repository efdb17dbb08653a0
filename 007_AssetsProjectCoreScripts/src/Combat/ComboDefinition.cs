using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// A named combo: a sequence of attack inputs (the most recent last) that, when matched at the
	/// end of the input history, triggers <see cref="finisher"/>.
	/// </summary>
	[CreateAssetMenu(fileName = "Combo_New", menuName = "Bread And Blades/Combo")]
	public sealed class ComboDefinition : ScriptableObject
	{
		public string id;
		public string displayName;

		/// <summary>Chronological command sequence, most recent last.</summary>
		public AttackInput[] sequence;

		/// <summary>Played when the sequence is matched.</summary>
		public AttackData finisher;

		[Tooltip("Preserva os comandos deste estágio para continuar um combo maior.")]
		public bool continuesSequence;

		[Header("Maestria")]
		[Tooltip("XP de maestria para aprender. Zero usa o custo automático pela complexidade da sequência.")]
		[Min(0)] public int masteryCost;

		[Tooltip("Domínio necessário (1 a 5). Zero usa a complexidade da sequência.")]
		[Range(0, 5)] public int masteryRank;

		[Tooltip("ID do combo anterior obrigatório. Vazio detecta um estágio intermediário da sequência.")]
		public string masteryPrerequisite;

		[Tooltip("Técnica livre desde o começo (não exige compra).")]
		public bool availableInitially;

		/// <summary>True when the recent inputs end with this sequence.</summary>
		public bool Matches(AttackInput[] history, int count)
		{
			// A missing finisher disables the combo. A sequence longer than the recorded inputs
			// can never match.
			if (finisher == null || sequence == null || sequence.Length == 0 || sequence.Length > count)
			{
				return false;
			}

			// Only the tail of history is compared. For example, count 5 with a 3-step sequence
			// checks history[2], history[3] and history[4]. count must not exceed history.Length.
			int start = count - sequence.Length;
			for (int i = 0; i < sequence.Length; i++)
			{
				if (sequence[i] != history[start + i])
				{
					return false;
				}
			}

			return true;
		}
	}
}
