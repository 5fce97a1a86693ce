using MelsaRa.AppBuster.LibEngine.Undo;

namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>What an orphaned entry is; ResourceKeyPrefix names the strings that describe it.</summary>
public sealed record OrphanedClassification(string ResourceKeyPrefix);

///<summary>What a removal takes away.</summary>
public sealed record RemovalDescription(RemovalKind Kind);
