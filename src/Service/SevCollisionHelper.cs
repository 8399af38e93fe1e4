/*
 * Gives public callers access to the internal SEV collision handler: it forwards numbered
 * collisions and shares the handler's log.
 */
using System.Text;

namespace Briraria.Delo.Sev.Service
{
    public class SevCollisionHelper
    {
        public StringBuilder CollisionLog => _handler.CollisionLog;
        
        private SevCollisionHandler _handler;

        public SevCollisionHelper()
        {
            _handler = new SevCollisionHandler();
        }

        public int Collision(int code, string info, bool mustThrow) => _handler.Collision(code, info, mustThrow);
    }
}
