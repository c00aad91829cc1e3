using System.Collections.Generic;

namespace Core.Utils
{
    public class cPermission
    {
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

        public cPermission(string Content)
        {
            decrypt(Content);
        }

        public void Add(Permission PermissionItem)
        {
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
        private void decrypt(string Content)
        {
            int Out = System.Convert.ToInt32(Content) - 589;

            if (Out >= 128)
            {
                _lst_perms.Add(Permission.AllowFileUpdate);
                Out = Out - 128;
            }
            if (Out >= 64)
            {
                _lst_perms.Add(Permission.Resend);
                Out = Out - 64;
            }
            if (Out >= 32)
            {
                _lst_perms.Add(Permission.EditText);
                Out = Out - 32;
            }
            if (Out >= 16)
            {
                _lst_perms.Add(Permission.EditComments);
                Out = Out - 16;
            }
            if (Out >= 8)
            {
                _lst_perms.Add(Permission.EditRemarks);
                Out = Out - 8;
            }
            if (Out >= 4)
            {
                _lst_perms.Add(Permission.Export);
                Out = Out - 4;
            }
            if (Out >= 2)
            {
                _lst_perms.Add(Permission.Print);
                Out = Out - 2;
            }
        }

        private string crypt()
        {
            int Out = 589;
            if(_lst_perms.Contains(Permission.AllowFileUpdate))
            {
                Out +=128;
            }
            if(_lst_perms.Contains(Permission.Resend))
            {
                Out +=64;
            }
            if(_lst_perms.Contains(Permission.EditText))
            {
                Out +=32;
            }
            if(_lst_perms.Contains(Permission.EditComments))
            {
                Out +=16;
            }
            if(_lst_perms.Contains(Permission.EditRemarks))
            {
                Out +=8;
            }
            if(_lst_perms.Contains(Permission.Export))
            {
                Out +=4;
            }
            if(_lst_perms.Contains(Permission.Print))
            {
                Out +=2;
            }

            return Out.ToString();
        }

    }
}
