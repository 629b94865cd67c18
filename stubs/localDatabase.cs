// Stand-in for the maker's SMKCOM.localDatabase: the local session database and the platforms
// that receive sessions are not on this machine.
using System;
using SMKsocratesCOMDLL;

namespace SMKCOM
{
    public class localDatabase
    {
        public void sendSessionsLocal(socratesConfig config)
        {
            throw new NotSupportedException("La base de datos local de sesiones no está disponible en esta máquina");
        }

        public void sendSessionsLocalSocrates(socratesConfig config)
        {
            throw new NotSupportedException("La base de datos local de sesiones no está disponible en esta máquina");
        }
    }
}
