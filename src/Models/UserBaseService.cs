/*
 * Holds user data: UserBaseView is an id and name pair, while UserBase carries an identity, a
 * super-user flag and role names that HasPermission checks.
 */
using System;
using System.Linq;

namespace SELVEREN.Core.Models
{
    public class UserBaseView
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class UserBase
    {
        public UserBase(int id, string name, bool superUser, string[] roles)
        {
            Id = id;
            Name = name;
            SuperUser = superUser;
            Roles = roles;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }

        public bool SuperUser { get; private set; }

        public string[] Roles { get; private set; }

        /// <summary>
        /// Read from the current thread's culture on each access, so it follows culture changes;
        /// any other language, such as fr-FR, gives None.
        /// </summary>
        public Language Language
        {
            get {
                // Compares the culture's two-letter language name, so "ar-SA" gives Arabic.
                switch (System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName)
                {
                    case "ar":
                        return Language.Arabic;
                        
                    case "en":
                        return Language.English;

                    default:
                        return Language.None;
                }

            }

            
        }

        /// <summary>
        /// Super users pass every check; others need an exact, case-sensitive match in Roles, and
        /// null Roles denies.
        /// </summary>
        public bool HasPermission(string name)
        {
            return (SuperUser || ( Roles != null && Roles.Contains(name)));
        }
    }

    public enum Language
    {
        Arabic,
        English,
        None
    }

}
