/*
 * Stand-in for the vendor's C1.Util.Licensing assembly: the licence check the controls make when
 * they are built. It holds no key, so it always refuses: every control stays unlicensed, and an
 * evaluation notice is printed once for each control type each time an app is started.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WindowsPhone.Host;

namespace C1.Util.Licensing
{
    public static class LicenseHelper
    {
        static readonly HashSet<Type> Noticed = new HashSet<Type>();
        static Deployment _app;

        /// <summary>Checks the licence of a control; false: there is none.</summary>
        public static bool License(Type type, object instance)
        {
            lock (Noticed)
            {
                if (_app != Deployment.Current)
                {
                    _app = Deployment.Current;
                    Noticed.Clear();
                }
                if (Noticed.Add(type))
                    PhoneHost.Print("[license] " + type.Name + ": no licence found; evaluation version");
            }
            return false;
        }
    }
}
