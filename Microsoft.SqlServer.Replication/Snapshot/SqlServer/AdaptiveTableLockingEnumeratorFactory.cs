/*
 * Produces article enumerations that reorder themselves after a pass is abandoned part way, for
 * example when a deadlock exception is thrown. While running, each enumerator records its position
 * in the factory and sets m_PermuteNextEnumerator, and it clears both once it reaches the end.
 * GetEnumerator reads that state, and after an abandoned pass it moves the article at the stopping
 * position forward to half that position. Every returned enumerator yields only table articles,
 * and a test sequence of positions can force a simulated deadlock on each pass.
 */
using Microsoft.SqlServer.Replication.Snapshot;
using System;
using System.Collections;
namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
internal class AdaptiveTableLockingEnumeratorFactory :System.Collections.IEnumerable
    {
        /// <summary>
        /// Position of the last article reached in the current pass, counting non-table articles
        /// too; set to -1 once a pass runs to the end.
        /// </summary>
        private int m_HighestIndexReached = ( - 1);
        /// <summary>
        /// Maps enumeration positions to indexes into m_ArticleList; it stays null until the first
        /// abandoned pass, and every enumerator uses it after that.
        /// </summary>
        private int[] m_PermutationVector;
        private bool m_PermuteNextEnumerator;
        private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;
        /// <summary>
        /// Entry k is the position at which pass k throws a simulated deadlock; passes beyond the
        /// array length never throw.
        /// </summary>
        private int[] m_DeadlockSimulationSequence;
        /// <summary>
        /// GetEnumerator increments this before use, so the first pass reads entry 0.
        /// </summary>
        private int m_DeadlockSimulationSequenceIndex = ( - 1);
        private AdaptiveTableLockingEnumeratorFactory ()
			{
			}
		public AdaptiveTableLockingEnumeratorFactory (SqlServerSnapshotProvider.BaseArticleWrapper[] articleList, int[] deadlockSimulationSequence)
			{
				this.m_ArticleList = articleList;
				this.m_DeadlockSimulationSequence = deadlockSimulationSequence;
			}

		private void ThrowDeadlockExceptionIfCurrentIndexMatchesSimulatedSequence (int currentIndex)
			{
				// Enumerators call this after recording their position, so a thrown simulated
				// deadlock leaves the stopping position stored and the permute flag set.
				if (this.m_DeadlockSimulationSequenceIndex < this.m_DeadlockSimulationSequence.Length && this.m_DeadlockSimulationSequence[this.m_DeadlockSimulationSequenceIndex] == currentIndex)
					throw new Microsoft.SqlServer.Replication.SqlDeadlockException ();
			}

public void ResetDeadlockSimulationSequence ()
			{
				this.m_DeadlockSimulationSequenceIndex = -1;
			}

		/// <summary>
		/// Example with 8 articles stopped at position 5: positions 0–1 stay, position 2 takes
		/// article 5, articles 2–4 shift to positions 3–5, and 6–7 stay, giving [0,1,5,2,3,4,6,7].
		/// A stop at position 0 gives the identity order.
		/// </summary>
		private void CreateInitialPermutationVector ()
			{
				int[] permutationVector = new int[this.m_ArticleList.Length];
				if (this.m_HighestIndexReached <= 0)
				{
					for (int index1 = 0; index1 < this.m_ArticleList.Length; ++index1)
						permutationVector[index1] = index1;
				}
				else
				{
					int index1;
					for (index1 = 0; index1 < this.m_HighestIndexReached / 2; ++index1)
						permutationVector[index1] = index1;
					permutationVector[this.m_HighestIndexReached / 2] = this.m_HighestIndexReached;
					for (int index2 = this.m_HighestIndexReached / 2; index2 < this.m_HighestIndexReached; ++index2)
						permutationVector[index2 + 1] = index2;
					for (int index2 = this.m_HighestIndexReached + 1; index2 < this.m_ArticleList.Length; ++index2)
						permutationVector[index2] = index2;
				}
				this.m_PermutationVector = permutationVector;
			}

		/// <summary>
		/// Moves the entry at endIndex to startIndex and shifts the entries between them one place
		/// right. For example, [0,1,2,3,4] with start 1 and end 3 becomes [0,3,1,2,4]; a negative
		/// start is clamped to 0, and an empty range does nothing.
		/// </summary>
		private void RotatePermutationVectorRangeToTheRight (int startIndex, int endIndex)
			{
				startIndex = 0 >= startIndex ? 0 : startIndex;
				if (endIndex <= startIndex)
					return;
				int endValue = this.m_PermutationVector[endIndex];
				for (int index = endIndex - 1; index >= startIndex; --index)
					this.m_PermutationVector[index + 1] = this.m_PermutationVector[index];
				this.m_PermutationVector[startIndex] = endValue;
			}
        public System.Collections.IEnumerator GetEnumerator ()
			{
				++this.m_DeadlockSimulationSequenceIndex;
				// The flag is still set only when the previous pass stopped early; the vector is
				// then built the first time, or rotated on later passes.
				if (this.m_PermuteNextEnumerator)
				{
					if (this.m_PermutationVector == null)
						this.CreateInitialPermutationVector ();
					else
						this.RotatePermutationVectorRangeToTheRight (this.m_HighestIndexReached / 2, this.m_HighestIndexReached);
					return new AdaptiveTableLockingEnumeratorFactory.TableArticleFilterEnumerator (new AdaptiveTableLockingEnumeratorFactory.PermutedArticleEnumerator (this, this.m_ArticleList, this.m_PermutationVector));
				}
				// After a completed pass the existing order, permuted or not, is reused unchanged.
				if (this.m_PermutationVector == null)
					return new AdaptiveTableLockingEnumeratorFactory.TableArticleFilterEnumerator (new AdaptiveTableLockingEnumeratorFactory.RegularArticleEnumerator (this, this.m_ArticleList));
				return new AdaptiveTableLockingEnumeratorFactory.TableArticleFilterEnumerator (new AdaptiveTableLockingEnumeratorFactory.PermutedArticleEnumerator (this, this.m_ArticleList, this.m_PermutationVector));
			}

		/// <summary>
		/// Skips elements for which IsTableArticle is false; the inner enumerator still updates the
		/// factory on each skipped element.
		/// </summary>
		private class TableArticleFilterEnumerator : System.Collections.IEnumerator
		{
            private IEnumerator m_ArticleEnumerator;
            private TableArticleFilterEnumerator ()
				{
				}

			public TableArticleFilterEnumerator (System.Collections.IEnumerator articleEnumerator)
				{
					this.m_ArticleEnumerator = articleEnumerator;
				}

			public void Reset ()
				{
					this.m_ArticleEnumerator.Reset ();
				}

			public bool MoveNext ()
				{
					while (this.m_ArticleEnumerator.MoveNext ())
					{
						if (global::Microsoft.SqlServer.Replication.Snapshot.SqlServerSnapshotProvider.IsTableArticle ((global::Microsoft.SqlServer.Replication.Article) (SqlServerSnapshotProvider.BaseArticleWrapper) this.m_ArticleEnumerator.Current))
							return true;
					}
					return false;
				}

			public object Current
				{
					get
					{
						return this.m_ArticleEnumerator.Current;
					}
				}
		}

		private class RegularArticleEnumerator : System.Collections.IEnumerator
		{
			private int m_CurrentIndex = ( - 1);
			private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;
			private AdaptiveTableLockingEnumeratorFactory m_Parent;
			private int m_ArticleListLength;
			private bool m_ReachedEnd;
			private RegularArticleEnumerator ()
				{
				}

			public RegularArticleEnumerator (AdaptiveTableLockingEnumeratorFactory parent, SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
				{
					this.m_Parent = parent;
					this.m_ArticleList = articleList;
					this.m_ArticleListLength = this.m_ArticleList.Length;
				}

			public void Reset ()
				{
					this.m_ReachedEnd = false;
					this.m_CurrentIndex = -1;
				}

			public bool MoveNext ()
				{
					// The position and flag are recorded before the simulated deadlock check, so a
					// throw leaves both in place; running past the last article clears them and
					// marks the pass complete.
					if (this.m_CurrentIndex < this.m_ArticleListLength - 1)
					{
						++this.m_CurrentIndex;
						this.m_Parent.m_HighestIndexReached = this.m_CurrentIndex;
						this.m_Parent.m_PermuteNextEnumerator = true;
						this.m_Parent.ThrowDeadlockExceptionIfCurrentIndexMatchesSimulatedSequence (this.m_CurrentIndex);
						return true;
					}
					this.m_ReachedEnd = true;
					this.m_Parent.m_HighestIndexReached = -1;
					this.m_Parent.m_PermuteNextEnumerator = false;
					return false;
				}

			public object Current
				{
					get
					{
						if (this.m_CurrentIndex == -1 || this.m_ReachedEnd)
							throw new System.InvalidOperationException ();
						else
							return this.m_ArticleList[this.m_CurrentIndex];
					}
				}
		}

		/// <summary>
		/// Position i yields m_ArticleList[m_PermutationVector[i]]; the vector array is shared with
		/// the factory, so a later rotation also changes the order this enumerator sees.
		/// </summary>
		private class PermutedArticleEnumerator : System.Collections.IEnumerator
		{
			private int m_CurrentIndex = ( - 1);
			private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;
			private AdaptiveTableLockingEnumeratorFactory m_Parent;
			private bool m_ReachedEnd;
            private int[] m_PermutationVector;
			private int m_PermutationVectorLength;
			private PermutedArticleEnumerator ()
				{
				}

			public PermutedArticleEnumerator (AdaptiveTableLockingEnumeratorFactory parent, SqlServerSnapshotProvider.BaseArticleWrapper[] articleList, int[] permutationVector)
				{
					this.m_Parent = parent;
					this.m_ArticleList = articleList;
					this.m_PermutationVector = permutationVector;
					this.m_PermutationVectorLength = this.m_PermutationVector.Length;
				}

			public void Reset ()
				{
					this.m_ReachedEnd = false;
					this.m_CurrentIndex = -1;
				}

			public bool MoveNext ()
				{
					if (this.m_CurrentIndex < this.m_PermutationVectorLength - 1)
					{
						++this.m_CurrentIndex;
						// The stored position indexes the permuted order, which is the range that
						// the next rotation in GetEnumerator works on.
						this.m_Parent.m_HighestIndexReached = this.m_CurrentIndex;
						this.m_Parent.m_PermuteNextEnumerator = true;
						this.m_Parent.ThrowDeadlockExceptionIfCurrentIndexMatchesSimulatedSequence (this.m_CurrentIndex);
						return true;
					}
					this.m_ReachedEnd = true;
					this.m_Parent.m_HighestIndexReached = -1;
					this.m_Parent.m_PermuteNextEnumerator = false;
					return false;
				}

			public object Current
				{
					get
					{
						if (this.m_CurrentIndex == -1 || this.m_ReachedEnd)
							throw new System.InvalidOperationException ();
						else
							return this.m_ArticleList[this.m_PermutationVector[this.m_CurrentIndex]];
					}
				}
		}
    }
}
