using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Solvelin.CSL;
using Lanralin;
using static Lanralin.Core.CoreBase;

namespace Lanralin.Core.TBufProvider
{
    internal class TBufDataTable
    {
        private TbcBufProvider m_Provider;
        private Dictionary<int, TbufDataRow> m_Table = new Dictionary<int, TbufDataRow>();

        /// <summary>
        /// Конструктор
        /// </summary>
        internal TBufDataTable(TbcBufProvider provider)
        {
            m_Provider = provider;
        }
        /// <summary>
        /// Количество элементов в таблице
        /// </summary>
        internal int Count
        {
            get {return m_Table.Count;}
        }
        /// <summary>
        /// Обновление с возвратом сформированного пакета для отправки транслятором в хабы
        /// </summary>
        internal byte[] Update(TBufFile.TBuf tbuf)
        {
            if (tbuf == null)
                return null;
            //Обновление и формирование таблицы нужных полей
            List<Tuple<BrValKind, int>> updvals = new List<Tuple<BrValKind, int>>();
            // Each pair is the raw field code and its integer value; a failure on one pair is
            // logged and the remaining pairs are still applied.
            foreach (Tuple<byte, int> rtc in tbuf.Values)
            {
                try
                {
                    BrValKind e = (BrValKind)rtc.Item1;
                    if (SetValue(tbuf.SecCode, e, rtc.Item2))
                    {
                        //Если было изменение, то добавляем в перечень изменявшихся значений (их мы будем отправлять)
                        updvals.Add(Tuple.Create(e, rtc.Item2));
                    }
                }
                catch (Exception exc)
                {
                    AceLogger.WriteError("TBufDataTable Update exception {0}", exc.Message);
                }
            }
            //Если все значения не изменялись, формирование пакета рассылки не требутся
            if (updvals.Count == 0)
                return null;
            //Формирование стандартного пакета для рассылки - записываем только, кол-во полей и их значения, без записи инфо структуры как принято в провайдерах (как сам TrasDataExch сделает)
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8);
            bw.Write(tbuf.SecCode);
            //Количество полей в пакете обновления для хаба
            bw.Write(updvals.Count + 1); //+1 - это поле времени обновления
            //Всегда отправляем время обновления данных
            SetValue(tbuf.SecCode, BrValKind.UpdTime, tbuf.UpdTime);
            // The update time is written first and always, even though no changed field caused it,
            // so a packet with N changed fields carries N+1 entries; for 3 changes the count
            // written above is 4.
            bw.Write((int)BrValKind.UpdTime); //код поля
            HubTablesManager.WriteObject(bw, tbuf.UpdTime); //значиние поля (каждый обновившийся тик)
            foreach (Tuple<BrValKind, int> ucv in updvals)
            {
                try
                {
                    int bvk = (int)ucv.Item1;
                    bw.Write(bvk);
                    HubTablesManager.WriteObject(bw, ucv.Item2);
                }
                catch (Exception exc)
                {
                    AceLogger.WriteError("TBufDataTable Update write to HubTables exception {0}", exc.Message);
                }
            }
            //возврат созданного пакета для отправки
            byte[] res = ms.ToArray();
            bw.Close();
            return res;
        }
        /// <summary>
        /// Установка численного значения по коду маркера и коду поля
        /// </summary>
        /// <param name="seccode">код маркера</param>
        /// <param name="bvk">код поля</param>
        /// <param name="v">значение</param>
        internal bool SetValue(int seccode, BrValKind bvk, object v)
        {
            //Исключение непредусмотренных трейдерами кодов заданий
            if (bvk == BrValKind.MYSP && v != null && BrUtil.svtod(TBufFile.GetInt(v)) < 0)
                return false;
            bool isUpd = true;
            TbufDataRow dr = null;
            //ищем запись об этом маркере
            lock (m_Table)
                if (!m_Table.TryGetValue(seccode, out dr))
                {
                    // The row is created and announced to the provider even when the caller then
                    // stores nothing in it.
                    dr = new TbufDataRow();
                    m_Table.Add(seccode, dr);
                    m_Provider.OnItemAdded(seccode);
                }
            //Корректируем значения в записи
            lock (dr)
            {
                // A null value removes the field instead of storing null, so a following GetValue
                // for it returns NotFound rather than null.
                if (dr.ContainsKey(bvk) && v == null)
                {
                    dr.Remove(bvk);
                    isUpd = true;
                }
                else if (!dr.ContainsKey(bvk))
                {
                    dr.Add(bvk, v);
                    // A field not seen before clears the providers cache, while a changed value of
                    // a known field does not.
                    CoreServer.ClearProvidersCache();
                }
                else if (dr[bvk] == null || !dr[bvk].Equals(v))
                    dr[bvk] = v;
                else isUpd = false;
            }
            return isUpd;
        }
        /// <summary>
        /// Получить значения по маркеру и коду поля
        /// </summary>
        internal object GetValue(int seccode, BrValKind bvk)
        {
            TbufDataRow dr = null;
            object val = null;
            lock (m_Table)
                if (!m_Table.TryGetValue(seccode, out dr))
                    return CoreResult.NotFound;
            // The row lock is taken only after the table lock is released, so a concurrent
            // RemoveItem can drop the row while this read still uses it.
            lock(dr)
                if(dr.TryGetValue(bvk, out val))
                    return val;
            return CoreResult.NotFound;
        }
        /// <summary>
        /// Удаление из таблицы элемента с маркером
        /// </summary>
        internal bool RemoveItem(int seccode)
        {
            lock (m_Table)
            {
                if (!m_Table.ContainsKey(seccode))
                    return false;
                m_Table.Remove(seccode);
                return true;
            }
        }
        /// <summary>
        /// Очистка таблицы
        /// </summary>
        internal void ClearTable()
        {
            lock (m_Table)
                m_Table.Clear();
        }
        /// <summary>
        /// Запись в поток байтов таблицы
        /// </summary>
        internal void Write(BinaryWriter bw)
        {
            lock (m_Table)
            {
                bw.Write(m_Table.Keys.Count);
                // Keys are written while the table lock is held so the count and the rows stay
                // consistent; each row is also locked while it is written.
                foreach (int seccode in m_Table.Keys)
                {
                    bw.Write(seccode);
                    TbufDataRow dr = m_Table[seccode];
                    lock (dr)
                        dr.Write(bw);
                }
            }
        }
        /// <summary>
        /// Чтение из потока данных ранее записанной таблицы
        /// </summary>
        internal void Read(BinaryReader br)
        {
            // Rows are collected into a new dictionary and swapped in at the end, so a read that
            // throws midway leaves the previous table untouched.
            Dictionary<int, TbufDataRow> rows = new Dictionary<int, TbufDataRow>();
            int cnt = br.ReadInt32();
            for (int i = 0; i < cnt; i++)
            {
                int seccode = br.ReadInt32();
                TbufDataRow dr = new TbufDataRow();
                dr.Read(br);
                // Indexer assignment lets a duplicate seccode in the stream overwrite the earlier
                // row instead of throwing.
                rows[seccode] = dr;
                m_Provider.OnItemAdded(seccode);
            }
            m_Table = rows;
            return;
        }
        /// <summary>
        /// Обновление из потока данных из сети (если изменилось, то очистка списка запросов в провайдере)
        /// </summary>
        internal void Update(BinaryReader br)
        {
            int seccode = br.ReadInt32();
            TbufDataRow dr = null;
            lock (m_Table)
                if (!m_Table.TryGetValue(seccode, out dr))
                {
                    dr = new TbufDataRow();
                    m_Table.Add(seccode, dr);
                    m_Provider.OnItemAdded(seccode);
                }
            // Only fields absent before cause a cache clear; changed values of existing fields do
            // not.
            lock (dr)
                if (dr.Read(br))
                    m_Provider.CoreServer.ClearProvidersCache();
            return;
        }  
        /// <summary>
        /// Перевод в нули значений большой тройки и обеспечения ГО для биржы  в новый день
        /// </summary>
        internal void ResetNewDay(TBufFile tbfile)
        {
            Logger.WriteInfo("TBufDataTable.ResetNewDay for {0}", m_Provider.GetName());
            string deletes = "";
            HashSet<int> rmvs = new HashSet<int>();
            lock (m_Table)
            {
                foreach (KeyValuePair<int, TbufDataRow > dr in m_Table)
                {
                    int seccode = dr.Key;
                    TbufDataRow row = dr.Value;
                    lock (row)
                    {
                        // Inactive instruments are only collected here, because removing from the
                        // dictionary while enumerating it would throw.
                        if (!IsItemActive(seccode))
                        {
                            deletes += String.Format("{0} removed ", seccode);
                            rmvs.Add(seccode);
                            continue;
                        }
                        TBufFile.TBufAutoValsConfig avc = tbfile.GetAutoVals(seccode);
                        if (!avc.DailyReset)
                            continue; //не для этого маркера
                        //получим стартовые значения
                        object v;
                        // The first of BaseNy, BaseNk and BShag that is present becomes the
                        // starting value, in that order, and is always stored back under BShag.
                        if (!row.TryGetValue(BrValKind.BaseNy, out v) && !row.TryGetValue(BrValKind.BaseNk, out v) && !row.TryGetValue(BrValKind.BShag, out v))
                            v = null;
                        object lt;
                        if (!row.TryGetValue(BrValKind.UpdTime, out lt))
                            lt = null;
                        deletes += String.Format("{0} base={1} time={2} ", seccode, v == null ? "null" : v.ToString(), lt == null ? "null" : lt.ToString());
                        // Every other field is dropped, so after the reset a row holds at most
                        // BShag and UpdTime.
                        row.Clear();
                        //пересоздаем значения
                        if (v != null)
                            row[BrValKind.BShag] = v;
                        if (lt != null)
                            row[BrValKind.UpdTime] = lt;
                    }
                }
                // Removal happens after the loop and each removed seccode is reported to the
                // provider.
                foreach (int sc in rmvs)
                {
                    m_Table.Remove(sc);
                    m_Provider.OnItemRemove(sc);
                }
            }
            // The count logged is the number of rows left after removal, which includes rows that
            // were skipped because DailyReset is off.
            Logger.WriteVerbose("TBufDataTable.ResetNewDay - after reset {0}: {1} items reset {2} removed => {3}", m_Provider.GetName(), m_Table.Count, rmvs.Count, deletes);
            return;
        }
        /// <summary>
        /// Проверка активности маркера
        /// </summary>
        private bool IsItemActive(int seccode)
        {
            return m_Provider.CoreServer.IsItemActive(new Item(seccode.ToString()));
        }

        /// <summary>
        /// Класс строки данных - список объектов по ключу поля значений
        /// </summary>
        private class TbufDataRow:Dictionary<BrValKind, object>
        {
            /// <summary>
            /// Запись в буфер
            /// </summary>
            internal void Write(BinaryWriter bw)
            {
                bw.Write(Count);
                foreach (BrValKind bvk in Keys)
                {
                    object oc;
                    // The key comes from this same dictionary, so the lookup finds it and the
                    // NotAvailable fallback is not reached while the row is unchanged.
                    if (!TryGetValue(bvk, out oc))
                        oc = CoreResult.NotAvailable;
                    int bvi = (int)bvk;
                    bw.Write(bvi); //записываем код поля как целое число
                    HubTablesManager.WriteObject(bw, oc);
                }
            }
            /// <summary>
            /// Чтение из буфера
            /// </summary>
            internal bool Read(BinaryReader br)
            {
                int cnt = br.ReadInt32(); //кол-во элементов
                bool isNew = false;
                for (int i = 0; i < cnt; i++)
                {
                    //читаем коды полей
                    int bvi = br.ReadInt32(); //читаем код поля как целое число
                    // The integer is cast without checking, so codes unknown to BrValKind are kept
                    // as they are.
                    BrValKind bvk = (BrValKind)(bvi);
                    //читаем значения
                    object val = HubTablesManager.ReadObject(br);
                    //запишем значение
                    if (!ContainsKey(bvk))
                        isNew = true;
                    this[bvk] = val;
                }
                return isNew;
            }
        }
    }
}
