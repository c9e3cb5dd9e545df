using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Lanralin;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The client's view of the core's parameters tree: the controls that show it
    /// (IParamTreeListener) are told to refresh when the core's tree changes (its update time in
    /// the core's info, read by a ParamsInfoUser) - a total refresh - and when the client connects
    /// again.
    /// </summary>
    public class ParamTreeHelper : ICoreInfoUserOwner
    {
        public static readonly ParamTreeHelper Instance = new ParamTreeHelper();

        private readonly List<IParamTreeListener> m_Users = new List<IParamTreeListener>();
        private ParamsInfoUser m_InfoUser;

        private ParamTreeHelper()
        {
        }

        public void RegisterUser(IParamTreeListener user)
        {
            lock (m_Users)
            {
                if (!m_Users.Contains(user))
                    m_Users.Add(user);
            }
        }

        public void UnRegisterUser(IParamTreeListener user)
        {
            lock (m_Users)
                m_Users.Remove(user);
        }

        /// <summary>
        /// Follows the core's tree from now on and refreshes the controls that show it.
        /// </summary>
        public void UpdateCoreClientParams()
        {
            if (m_InfoUser == null)
            {
                m_InfoUser = new ParamsInfoUser(this);
                CoreClient.Instance.RegisterCoreClientUser(m_InfoUser);
            }
            Refresh(true);
        }

        public void OnCoreInfoValueChanged(string oldVal, string newVal)
        {
            Refresh(oldVal != newVal);
        }

        private void Refresh(bool totalRefresh)
        {
            IParamTreeListener[] users;
            lock (m_Users)
                users = m_Users.ToArray();
            Form bar = MziGui.Application != null ? MziGui.Application.AceBar : null;
            foreach (IParamTreeListener user in users)
            {
                IParamTreeListener u = user;
                if (bar != null && bar.InvokeRequired)
                    bar.BeginInvoke(new Action(() => u.RefreshParamsTree(totalRefresh)));
                else
                    u.RefreshParamsTree(totalRefresh);
            }
        }
    }
}
