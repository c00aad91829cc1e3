/*
 * Keeps a set of permission flags without duplicates and converts it to and from a decimal string.
 * ToString returns 589 plus the sum of the values of the flags held. The string constructor
 * subtracts 589 and peels flags off from the largest value down, so new cPermission(p.ToString())
 * rebuilds the same set.
 */
using System.Collections.Generic;

namespace Core.Utils
{
    public class cPermission
    {
        /// <summary>
        /// Each value is a distinct power of two larger than the sum of all smaller ones (2 + 4 + …
        /// + 64 = 126 &lt; 128), which lets decrypt recover the flags greedily from their sum.
        /// </summary>
        public enum Permission
        {
            Print = 2,
            Export = 4,
            EditRemarks = 8,
            EditComments = 16,
            EditText = 32,
            Resend = 64,
            AllowFileUpdate = 128
        }



        private List<Permission> _lst_perms = new List<Permission>();

        public cPermission()
        {
        }

        /// <summary>
        /// Content must be a decimal integer; Convert.ToInt32 throws FormatException otherwise.
        /// </summary>
        public cPermission(string Content)
        {
            decrypt(Content);
        }

        public void Add(Permission PermissionItem)
        {
            // Duplicates are skipped, so a single Remove clears a flag and crypt never counts one
            // twice.
            if (!_lst_perms.Contains(PermissionItem))
            {
                _lst_perms.Add(PermissionItem);
            }
        }
        public void Remove(Permission PermissionItem)
        {
            _lst_perms.Remove(PermissionItem);
        }

        public override string ToString()
        {
            return crypt();
        }

        public bool Contains(Permission Perm)
        {
            bool bol_r = false;
            if (_lst_perms.Contains(Perm))
            {
                bol_r = true;
            }
            return bol_r;
        }


        public void Clear()
        {
            _lst_perms.Clear();
        }
        /// <summary>
        /// Example: "623" gives 623 - 589 = 34, which yields EditText (32) and then Print (2).
        /// Results below zero give no flags, and a leftover 1 is ignored because no flag has that
        /// value. Appending without the duplicate check is fine because the string constructor
        /// starts with an empty list.
        /// </summary>
        private void decrypt(string Content)
        {
            int Out = System.Convert.ToInt32(Content) - 589;

            if (Out >= (int)Permission.AllowFileUpdate)
            {
                _lst_perms.Add(Permission.AllowFileUpdate);
                Out = Out - (int)Permission.AllowFileUpdate;
            }
            if (Out >= (int)Permission.Resend)
            {
                _lst_perms.Add(Permission.Resend);
                Out = Out - (int)Permission.Resend;
            }
            if (Out >= (int)Permission.EditText)
            {
                _lst_perms.Add(Permission.EditText);
                Out = Out - (int)Permission.EditText;
            }
            if (Out >= (int)Permission.EditComments)
            {
                _lst_perms.Add(Permission.EditComments);
                Out = Out - (int)Permission.EditComments;
            }
            if (Out >= (int)Permission.EditRemarks)
            {
                _lst_perms.Add(Permission.EditRemarks);
                Out = Out - (int)Permission.EditRemarks;
            }
            if (Out >= (int)Permission.Export)
            {
                _lst_perms.Add(Permission.Export);
                Out = Out - (int)Permission.Export;
            }
            if (Out >= (int)Permission.Print)
            {
                _lst_perms.Add(Permission.Print);
                Out = Out - (int)Permission.Print;
            }
        }

        private string crypt()
        {
            // Example: Print and Export give 589 + 2 + 4 = 595, and an empty set gives "589".
            int Out = 589;
            if(_lst_perms.Contains(Permission.AllowFileUpdate))
            {
                Out +=(int)Permission.AllowFileUpdate;
            }
            if(_lst_perms.Contains(Permission.Resend))
            {
                Out +=(int)Permission.Resend;
            }
            if(_lst_perms.Contains(Permission.EditText))
            {
                Out +=(int)Permission.EditText;
            }
            if(_lst_perms.Contains(Permission.EditComments))
            {
                Out +=(int)Permission.EditComments;
            }
            if(_lst_perms.Contains(Permission.EditRemarks))
            {
                Out +=(int)Permission.EditRemarks;
            }
            if(_lst_perms.Contains(Permission.Export))
            {
                Out +=(int)Permission.Export;
            }
            if(_lst_perms.Contains(Permission.Print))
            {
                Out +=(int)Permission.Print;
            }

            return Out.ToString();
        }

    }
}
