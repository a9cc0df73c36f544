/*
 * Lists the set mutators the contiguity manager calls, always through an explicit cast, to change
 * a set's parts, adjacency and contiguity state.
 */
namespace Garvetix.Ships.Parts {
  partial class CommonBaseContiguityManager<TPart> {
    public interface IContiguousPartsSetMembers {
      void AddPart(TPart part);
      void ClearParts();
      void AddAdjacentSet(ContiguousPartsSet<TPart> set);
      void RemoveAdjacentSet(ContiguousPartsSet<TPart> set);
      void SetContiguityNumber(int num);
      void SetIsContiguous(bool contiguous, CommonBasePartsManager<TPart> partsManager);
      void ResetIsContiguousToUnknown();
    }
  }
}
