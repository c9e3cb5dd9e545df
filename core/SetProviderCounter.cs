/*
 * Shows and edits a provider's counter: the spider sequence number of a K300Provider or the buffer
 * position of a TbcBufProvider. Load lists "k300" and every TbcBufProvider the server holds,
 * selects "k300" and reads its counter; Refresh rereads it for the current selection, since the
 * combo has no handler of its own. Set parses the box, resolves a negative number from the end and
 * writes the result back to the provider.
 */
using System;
using System.Windows.Forms;

namespace Lanralin.Core
{
    public partial class SetProviderCounter : Form
    {
        private string Provider
        {
            // Only an item picked from the list counts; whenever SelectedItem is null this is null
            // and the lookup finds no usable provider.
            get { return m_ComboProviders.SelectedItem as string; }
        }

        public SetProviderCounter()
        {
            InitializeComponent();
        }

        private void SetProviderCounter_Load(object sender, EventArgs e)
        {
            InitProviders();
            InitCounter();
        }

        private void InitProviders()
        {
            m_ComboProviders.Items.Clear();
            m_ComboProviders.Items.Add("k300");

            foreach (ILanralinDataProvider provider in NorvaNoServer.Instance.DataProviders)
            {
                TBufProvider.TbcBufProvider buf = provider as TBufProvider.TbcBufProvider;
                if (buf != null)
                {
                    m_ComboProviders.Items.Add(buf.GetName());
                }
            }

            m_ComboProviders.SelectedItem = "k300";
        }

        private void InitCounter()
        {
            ILanralinDataProvider provider =  NorvaNoServer.Instance.GetProviderByName(Provider);
            K300Provider k300 = provider as K300Provider;
            TBufProvider.TbcBufProvider buf = provider as TBufProvider.TbcBufProvider;

            // Any other provider, or none, shows "--", which Set then rejects because it is not an
            // integer.
            if (k300 != null)
            {
                m_TextCounter.Text = k300.SpiderSequenceNumber.ToString();
            }
            else if (buf != null)
            {
                m_TextCounter.Text = buf.BufPosition.ToString();
            }
            else
            {
                m_TextCounter.Text = "--";
            }
        }

        private void m_ButtonRefresh_Click(object sender, EventArgs e)
        {
            InitCounter();
        }

        private void m_ButtonOk_Click(object sender, EventArgs e)
        {
            ILanralinDataProvider provider =  NorvaNoServer.Instance.GetProviderByName(Provider);
            K300Provider k300 = provider as K300Provider;
            TBufProvider.TbcBufProvider buf = provider as TBufProvider.TbcBufProvider;
            int counter;

            // A provider of neither type, or text that is not an integer, beeps and shows "--"
            // without changing anything.
            if ((k300 == null && buf == null) || !int.TryParse(m_TextCounter.Text, out counter))
            {
                OnSetError();
                return;
            }

            // A negative input counts back from this length: the current sequence number for k300,
            // BufLength for a buffer. Example: BufLength 1000 and input -50 give position 950;
            // input -1200 gives -200, which fails the next check.
            int length = 0;
            if (k300 != null)
            {
                length = k300.SpiderSequenceNumber;
            }
            else if (buf != null)
            {
                length = buf.BufLength;
            }

            //Check if we got negative number, if so, calculate
            if (counter < 0)
            {
                counter = length + counter;
            }

            if (counter < 0)
            {
                OnSetError();
                return;
            }

            //If we got here we finally have value for counter
            m_TextCounter.Text = counter.ToString();

            //Set Spider counter in K300
            if (k300 != null)
            {
                // The k300 counter is written through its method, the buffer position through its
                // property.
                k300.SetSpiderSequence(counter);
            }
            else if (buf != null)
            {
                buf.BufPosition = counter;
            }
        }

        private void OnSetError()
        {
            m_TextCounter.Text = "--";
            Console.Beep();
        }
    }
}
