// Stand-in for the maker's SMKCOM.database: the local session database is not on this machine.
using System;

namespace SMKCOM
{
    public class database
    {
        public void connectDatabase()
        {
            throw new NotSupportedException("La base de datos local de sesiones no está disponible en esta máquina");
        }

        public void closeDatabase()
        {
        }
    }
}
