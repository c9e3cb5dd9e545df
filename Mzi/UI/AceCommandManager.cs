/*
 * Keeps one shared undo/redo history of ICommand objects, created on first use. AddToUndoList can
 * run a command first, then adds it at the cursor and drops any commands that had been undone.
 * Undo and Redo move the cursor back and forward, calling UnExecute or Execute on the command they
 * pass. The cursor m_UndoListLocation and m_UndoList are read and changed together by every
 * member.
 */
using System;
using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    public class AceCommandManager
    {
        static AceCommandManager m_AceCmdManager;

        /// <summary>
        /// Private, so Instance is the only way to get a manager. The cursor starts before the
        /// first entry.
        /// </summary>
        AceCommandManager()
        {
            m_UndoListLocation = -1;
        }

        public static AceCommandManager Instance
        {
            // Creates the manager on first access and returns the same object after that.
            get
            {
                if (m_AceCmdManager == null)
                {
                    m_AceCmdManager = new AceCommandManager();
                }
                return m_AceCmdManager;
            }
        }

        /// <summary>
        /// Index of the last applied command in m_UndoList. Entries after it can be redone, and -1
        /// means none is applied. For example, with three entries and the cursor at 0, one command
        /// can be undone and two redone.
        /// </summary>
        int m_UndoListLocation;
        List<ICommand> m_UndoList = new List<ICommand>();

        /// <summary>
        /// If Execute throws, the exception is logged and UnExecute is tried to roll back any
        /// partial effect, ignoring its own failure. The command is then not recorded. A command
        /// with CanUndo false is run but never stored.
        /// </summary>
        public void AddToUndoList(ICommand command, bool execute)
        {
            if (execute)
            {
                try
                {
                    command.Execute();
                }
                catch (Exception exc)
                {
                    if (command is NewControlCommand)
                    {
                        Lanralin.AceLogger.WriteException(exc);
                    }
                    else
                    {
                        Lanralin.AceLogger.WriteException(exc, "Failed to execute command");
                    }
                    try
                    {
                        command.UnExecute();
                    }
                    catch
                    {
                    }
                    return;
                }
                // Only a command run here that succeeded marks the GUI as changed.
                MziGui.Dirty = true;
            }

            if (command.CanUndo)
            {
                // Adding after an undo drops the undone commands, so redo can't go past this
                // point.
                AdjustListToLocation();
                m_UndoList.Add(command);
                m_UndoListLocation = m_UndoList.Count - 1;
            }
        }

        /// <summary>
        /// Trims m_UndoList so that the cursor is its last entry. For example, five entries with
        /// the cursor at 1 remove three entries starting at index 2, leaving two.
        /// </summary>
        void AdjustListToLocation()
        {
            // -1 means every entry was undone, so the whole list is cleared.
            if (m_UndoListLocation == -1)
            {
                m_UndoList.Clear();
                return;
            }
            if (m_UndoListLocation < m_UndoList.Count - 1)
            {
                m_UndoList.RemoveRange(m_UndoListLocation + 1, m_UndoList.Count - m_UndoListLocation - 1);
            }
        }

        public bool CanUndo
        {
            get
            {
                return m_UndoListLocation > -1;
            }
        }

        public void Undo()
        {
            if (CanUndo)
            {
                ICommand command = m_UndoList[m_UndoListLocation];
                // The cursor moves before UnExecute runs, so if UnExecute throws, the command
                // still counts as undone.
                m_UndoListLocation--;
                command.UnExecute();
            }
        }

        public bool CanRedo
        {
            get
            {
                return m_UndoListLocation < m_UndoList.Count - 1;
            }
        }

        public void Redo()
        {
            if (CanRedo)
            {
                // Steps onto the next undone command and runs it again. Unlike in AddToUndoList,
                // an exception from Execute is not caught here.
                m_UndoListLocation = Math.Min(m_UndoListLocation + 1, m_UndoList.Count - 1);
                ICommand command = m_UndoList[m_UndoListLocation];
                command.Execute();
            }
        }

        public void Clear()
        {
            m_UndoListLocation = -1;
            m_UndoList.Clear();
        }
        
        /// <summary>
        /// Applied commands, newest first: the order in which Undo would reverse them.
        /// </summary>
        public List<ICommand> GetUndoList()
        {
            List<ICommand> list = new List<ICommand>();
            for (int i = m_UndoListLocation; i >= 0; i--)
            {
                list.Add(m_UndoList[i]);
            }
            return list;
        }

        /// <summary>
        /// Undone commands in the order in which Redo would apply them again.
        /// </summary>
        public List<ICommand> GetRedoList()
        {
            List<ICommand> list = new List<ICommand>();
            for (int i = m_UndoListLocation + 1; i < m_UndoList.Count; i++)
            {
                list.Add(m_UndoList[i]);
            }
            return list;
        }
    }
}
