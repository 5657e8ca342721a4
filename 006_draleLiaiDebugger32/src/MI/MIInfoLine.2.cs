/*
 * Reads the text form of a line-information reply into a Line value. The constructor parses at
 * once. Parse scans the out-of-band records of a done reply for either the "Line N of "file"
 * starts at address X" form, which ParseFile decodes, or a "no line number information" message.
 * For an error reply it looks for a "function … not defined" message. IsDone is overridden to
 * report has_return. The reply therefore counts as done only when a line was decoded or that error
 * was found.
 */
using System;

/**
 * @file MIInfoLine.cs
 * @brief 查看程序当前状态命令的结果
 *
 * 此文件实现了CMI中查看程序当前状态的信息接口
 */ 
namespace draleLia.iDebugger32.MI
{
    /**
     * @class MIInfoLine
     * @brief 定义关于查看行信息命令的结果类型
     *
     * 保存查看行信息结果的结构，以供之后的处理
     */
    class MIInfoLine : MIInfo
    {
        /*! <行信息 */
        private Line line_info = null;
        
        /*! <返回行号标志 */
        private bool has_return = false;

        /// <summary>
        /// Set only by the "No line number information" message; has_return stays false in that
        /// case.
        /// </summary>
        private bool no_line = false;

        /**
         * @fn public MIInfoLine(MIOutput record)
         * @brief MIType标准接口
         *
         * \param record mi2控制器给出的执行回应
         */
        public MIInfoLine(MIOutput record)
        {
            miOutput = record;
            // Parsing runs here, so the getters and IsDone reflect the reply right after
            // construction.
            Parse();
        }

        /**
         * @fn public Line GetLineInfo()
         * @brief 得到执行命令后出现的当前行
         *
         * @return line 行信息
         */
        public Line GetLineInfo()
        {
            return line_info;
        }

        /**
         * @fn public bool IsDone()
         * @brief 得到是否执行完成标识
         *
         * @return bool 是否执行完成
         */
        public override bool IsDone()
        {
            // This override replaces the base done status with has_return; Parse must read the raw
            // status through base.IsDone().
            return has_return;
        }

        public bool IsNoLine()
        {
            return no_line;
        }
        /**
         * @fn public void Parse()
         * @brief 转化MIOutput
         *
         * 转化MIOutput至MIInfoLine中查看程序状态结果的字段，以供存取
         */
        public void Parse()
        {
            // base.IsDone() is required here, because this.IsDone() would return has_return, which
            // is still false at this point.
            if (base.IsDone())
            {
                MIOutput output = this.GetMIOutput();
                MIOOBRecord[] oobrecords = output.GetMIOOBRecords();
                
                Line line_inf = new Line();

                /*matches:
                 * Line 34 of \"E:/test/test/projects/test1/test_cpu/fig7/RunLog/ram/rambus/ram_driver.c\" starts at address 0x20200090 <CALL_PLL>"
                 * No line number information available for address 0x24a00070
                */
                if (oobrecords != null)
                {
                    for (int i = 0; i < oobrecords.Length; ++i)
                    {
                        MIOOBRecord record = (MIOOBRecord)oobrecords[i];
                        string text = record.toString();
                        // All three substrings must appear. If ParseFile rejects a matching
                        // record, the scan moves on to the next record.
                        if (text.IndexOf("Line") != -1
                            && text.IndexOf('\"') != -1
                            && text.IndexOf("starts at address") != -1)
                        {
                            if (this.ParseFile(text))
                            {
                                has_return = true;
                                return;
                            }
                        }
                        else if (text.IndexOf("No line number information available for address") != -1)
                        {
                            // The first such record ends the scan, and line_info stays null.
                            no_line = true;
                            return;
                        }
                    }
                }
            }
            else if (this.IsError())
            {
                MIOutput output = this.GetMIOutput();
                MIOOBRecord[] oobrecords = output.GetMIOOBRecords();
                if (oobrecords != null)
                {
                    for (int i = 0; i < oobrecords.Length; ++i)
                    {
                        MIOOBRecord record = (MIOOBRecord)oobrecords[i];
                        string text = record.toString();
                        // Sets done with a null line, so callers see IsDone true but GetLineInfo
                        // returns null.
                        if (text.IndexOf("function") != -1
                            && text.IndexOf("not defined") != -1)
                        {
                            has_return = true;
                            line_info = null;
                            return;
                        }
                    }
                }
            }
        }
        /**
         * @fn public bool ParseFile(string input)
         * @brief 转化行
         *
         * 转化行中的"starts at" 和 "ends at" 结果的字段，以供存取
         */
        public bool ParseFile(string value)
        {
            Line line_inf = new Line();
            string str = "";
            int pos = value.IndexOf("Line ");
            if (pos != -1)
            {
                // 5 is the length of "Line ", so value now begins at the number, e.g. "34 of ...".
                value = value.Substring(pos + 5);
                // GetNumber resets pos to the count of characters read, so the following
                // Substring(pos) skips just the number.
                str = GetNumber(value, ref pos);
                try
                {
                    line_inf.LineNo = Convert.ToInt32(str);
                }
                catch (Exception)
                {
                    return false;
                }
                value = value.Substring(pos);
            }
            else
            {
                return false;
            }

            // The file name is the text between the next two double quotes, trimmed, and value
            // then resumes at the closing quote.
            pos = value.IndexOf('"');
            if (pos != -1)
            {
                value = value.Substring(pos + 1);
                pos = value.IndexOf('"');
                if (pos != -1)
                {
                    line_inf.FileName = value.Substring(0, pos).Trim();
                    value = value.Substring(pos);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // The start and end phrases are optional; when missing they are skipped without
            // failing, but a present phrase with bad hex returns false.
            pos = value.IndexOf("starts at address ");
            if (pos != -1)
            {
                // 18 is the length of "starts at address ". GetNumber keeps the letter x, so
                // "0x20200090" reaches a base-16 Convert that accepts the prefix.
                value = value.Substring(pos + 18);
                str = GetNumber(value, ref pos);
                try
                {
                    line_inf.StartAddress = Convert.ToInt32(str, 16);
                }
                catch (Exception)
                {
                    return false;
                }
                value = value.Substring(pos);
            }

            pos = value.IndexOf("ends at ");
            if (pos != -1)
            {
                // 8 is the length of "ends at ".
                value = value.Substring(pos + 8);
                str = GetNumber(value, ref pos);
                try
                {
                    line_inf.EndAddress = Convert.ToInt32(str, 16);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            // line_info is replaced only when every present part parsed, so a false return leaves
            // the earlier value.
            line_info = line_inf;
            return true;
        }

        /// <summary>
        /// Copies the leading letters and digits and sets pos to their count. For example,
        /// "0x20200090 &lt;f&gt;" gives "0x20200090" and pos 10. A leading space gives "" and pos
        /// 0, which makes the caller's Convert fail.
        /// </summary>
        public string GetNumber(String str, ref int pos)
        {
            String result = "";
            pos = 0;
            foreach (Char c in str)
            {
                if (Char.IsLetterOrDigit(c))
                {
                    result += c;
                }
                else
                {
                    break;
                }
                pos++;
            }

            return result;
        }
        public static string SourceFolder = null;
    }
}
