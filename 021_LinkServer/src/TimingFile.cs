/*
 * Recomputes m_check_sum as the sum of m_full_data from m_start_addr up to, but not including,
 * m_end_addr, filling the data first if it is absent.
 */
namespace LinkServer
{
    class TimingFile : HexFile
    {
        protected override void check_sum()
        {
            if (m_full_data == null)
            {
                fill_data();
            }

            m_check_sum = 0;
            for (uint addr = m_start_addr; addr < m_end_addr; ++addr)
            {
                m_check_sum += m_full_data[addr];
            }
        }
    }
}
