using System.Threading;

namespace Ixtarex.Engine
{
    /// <summary>
    /// The running application. Work sent to its context runs before Send returns.
    /// </summary>
    public class GameApplication
    {
        public static GameApplication Instance { get; } = new GameApplication();

        public SynchronizationContext Context { get; } = new SynchronizationContext();
    }
}
