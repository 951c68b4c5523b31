using SupremeAscendance.Core.War;

namespace SupremeAscendance.Core.View;

public static class WarClickResolver
{
    // Sin estado de modo: StartBattle solo si es el nodo en cuya cola estoy y lo hospedo; si no, QueueAt solo si no estoy en cola y el nodo es disputable; si nada, no hay comando.
    public static WarCommand? Tap(WarView view, int node, int human, int? myQueuedNode, bool iHostMyNode)
    {
        if (myQueuedNode == node && iHostMyNode) return new StartBattle(node);
        if (myQueuedNode == null && view.IsContestable(node)) return new QueueAt(node, human);
        // Queued on another node, or queued here without hosting, gives no command, so a tap never
        // moves a queue.
        return null;
    }
}
