// Stand-in for PriviNor.UserManagement.UserAdminManager of the CFX Manager assemblies: the users of
// the install. The stand-in has no user administration; its one user is the one signed in.
using System;
using System.Collections.Generic;

namespace PriviNor.UserManagement
{
    public class UserAdminManager
    {
        private static readonly UserAdminManager s_Instance = new UserAdminManager();

        public static UserAdminManager Instance
        {
            get { return s_Instance; }
        }

        public List<string> UsersList
        {
            get { return new List<string> { Environment.UserName }; }
        }
    }
}
