/*
 * Reads a protocol description XML file into the Protocol object given to the constructor, filling
 * in its device settings and its function table. Load scans for the protocol element and passes
 * its device child to ReadDevice and its functions child to ReadFunctions. Those methods call
 * ReadParts and ReadPara for nested elements, and each level iterates a ReadSubtree reader so that
 * it only sees the current element's children. Numeric proc ids are bound through
 * protocol.bind_proc and bind_event, and any id the protocol rejects aborts the load with an
 * exception. The constructor must run before Load, because every reader writes through the shared
 * protocol field.
 */
namespace CommunicationDLL
{
    using System.Xml;

    internal class ImportXML
    {
        /// <summary>
        /// Assigned only by the constructor, and dereferenced by every Read method, so it must be
        /// set before Load.
        /// </summary>
        private Protocol protocol = null;
        /// <summary>
        /// Appends one Part to frame.parts for each part element under the current element, in
        /// document order; encode_frame later emits the parts in this same order.
        /// </summary>
        private void ReadParts(ref XmlReader rd, ref Protocol.Device.Frame frame)
        {
            XmlReader rd1 = rd.ReadSubtree();
            while (rd1.Read())
            {
                if (rd1.Name == "part")
                {
                    Protocol.Device.Frame.Part p = new Protocol.Device.Frame.Part();
                    p.name = rd1.GetAttribute("name");
                    p.length = Utils.to_int(rd1.GetAttribute("length"));
                    p.fill = Utils.to_byte(rd1.GetAttribute("fill"));
                    p.endian = Utils.to_byte(rd1.GetAttribute("endian"));

                    // bind_proc returns false for a proc id it cannot resolve, and that stops the
                    // whole import.
                    if (!protocol.bind_proc(ref p, Utils.to_uint32(rd1.GetAttribute("proc"))))
                    {
                        throw new System.Exception("unknown procedure: Frame.Part");
                    }

                    p.value = Utils.to_bytes(rd1.GetAttribute("value"));

                    frame.parts.AddLast(p);
                }
            }
        }

        private void ReadDevice(ref XmlReader rd)
        {
            // Both the start tag and the end tag of device have the name "device", so the
            // IsStartElement check keeps the body from running on the closing tag.
            if (rd.Name == "device" && rd.IsStartElement())
            {
                XmlReader rd1 = rd.ReadSubtree();
                while (rd1.Read())
                {
                    if (rd1.Name == "name")
                    {
                        protocol.device.name = rd1.GetAttribute("value");
                    }
                    else if (rd1.Name == "typeid")
                    {
                        protocol.device.type_id = Utils.to_uint32(rd1.GetAttribute("value"));
                    }
                    else if (rd1.Name == "endian")
                    {
                        protocol.device.endian = Utils.to_byte(rd1.GetAttribute("value"));
                    }
                    else if (rd1.Name == "send_frame" || rd1.Name == "receive_frame")
                    {
                        // send_frame and receive_frame are parsed the same way; only the element
                        // name decides which device slot receives the result.
                        Protocol.Device.Frame frame = new Protocol.Device.Frame();
                        frame.length = Utils.to_int(rd1.GetAttribute("length"));
                        frame.fill = Utils.to_byte(rd1.GetAttribute("fill"));
                        frame.max_size = Utils.to_uint32(rd1.GetAttribute("max_size"));
                        // Sizes under 64 are rejected, so max_size="32" throws while max_size="64"
                        // is accepted.
                        if (frame.max_size < 64)
                        {
                            throw new System.Exception("frame.max_size is too small.");
                        }

                        ReadParts(ref rd1, ref frame);

                        if (rd1.Name == "send_frame")
                        {
                            protocol.device.send_frame = frame;
                        }
                        else
                        {
                            protocol.device.receive_frame = frame;
                        }
                    }
                }

                // When the file has no receive_frame, the receive slot gets the same Frame object
                // as send_frame, so a change to one is visible through the other.
                if (protocol.device.receive_frame == null)
                {//same as send frame
                    protocol.device.receive_frame = protocol.device.send_frame;
                }
            }
        }

        /// <summary>
        /// Fills one Decl from a send or receive element. pre_event binds through bind_event with
        /// true and post_event with false, and each para becomes a FuncPara appended in document
        /// order.
        /// </summary>
        private void ReadPara(ref XmlReader rd, ref Protocol.Function.Decl decl)
        {
            XmlReader rd1 = rd.ReadSubtree();
            while (rd1.Read())
            {
                if (rd1.Name == "pre_event")
                {
                    if (!protocol.bind_event(ref decl, true, Utils.to_uint32(rd1.GetAttribute("proc"))))
                    {
                        throw new System.Exception("procedure unregisted: decl.pre_event");
                    }
                }
                else if (rd1.Name == "para")
                {
                    Protocol.Function.Decl.FuncPara fp = new Protocol.Function.Decl.FuncPara();
                    fp.name = rd1.GetAttribute("name");
                    fp.length = Utils.to_int(rd1.GetAttribute("length"));
                    fp.fill = Utils.to_byte(rd1.GetAttribute("fill"));
                    fp.endian = Utils.to_byte(rd1.GetAttribute("endian"));

                    // A para whose proc id is not registered makes the whole import fail.
                    if (!protocol.bind_proc(ref fp, Utils.to_uint32(rd1.GetAttribute("proc"))))
                    {
                        throw new System.Exception("procedure unregisted: function.para.proc");
                    }
                    decl.paras.AddLast(fp);
                }
                else if (rd1.Name == "post_event")
                {
                    if (!protocol.bind_event(ref decl, false, Utils.to_uint32(rd1.GetAttribute("proc"))))
                    {
                        throw new System.Exception("procedure unregisted: decl.pre_event");
                    }
                }
            }
        }

        /// <summary>
        /// Turns each function element into a Protocol.Function keyed by its code attribute, and
        /// fills its send_para and receive_para from the nested send and receive elements.
        /// </summary>
        private void ReadFunctions(ref XmlReader rd)
        {
            XmlReader rd1 = rd.ReadSubtree();
            while (rd1.Read())
            {
                if (rd1.Name == "function")
                {
                    Protocol.Function func = new Protocol.Function();

                    func.func_code = Utils.to_int(rd1.GetAttribute("code"));
                    func.func_name = rd1.GetAttribute("name");

                    // A second subtree reader limits the scan to this function's own send and
                    // receive children.
                    XmlReader rd2 = rd1.ReadSubtree();
                    while (rd2.Read())
                    {
                        if (rd2.Name == "send")
                        {
                            ReadPara(ref rd2, ref func.send_para);
                        }
                        else if (rd2.Name == "receive")
                        {
                            ReadPara(ref rd2, ref func.receive_para);
                        }
                    }

                    // Function codes must be unique: a second function with code="3" throws. The
                    // name is registered only after the table insert succeeds.
                    if (protocol.functions.ContainsKey(func.func_code))
                    {
                        throw new System.Exception("function code existed: " + func.func_code.ToString());
                    }
                    protocol.functions.Add(func.func_code, func);
                    protocol.reg_func_name(func.func_code, func.func_name);
                }
            }
        }

        internal ImportXML(ref Protocol p)
        {
            protocol = p;
        }

        /// <summary>
        /// Opens protocol.XML_file and dispatches the children of the protocol start element. Any
        /// exception reaches the caller.
        /// </summary>
        internal void Load()
        {
            try
            {
                XmlReader rd = XmlReader.Create(protocol.XML_file);
                while (rd.Read())
                {
                    if (rd.Name == "protocol" && rd.IsStartElement())
                    {
                        XmlReader rd1 = rd.ReadSubtree();
                        while (rd1.Read())
                        {
                            if (rd1.Name == "device")
                            {
                                ReadDevice(ref rd1);
                            }
                            else if (rd1.Name == "functions")
                            {
                                ReadFunctions(ref rd1);
                            }
                        }
                    }
                }
                rd.Close();
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }
    }
}
