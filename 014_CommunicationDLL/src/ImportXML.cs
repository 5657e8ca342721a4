/*
 * Builds the in-memory protocol description from the XML file named by the Protocol given to the
 * constructor. Load looks for the protocol start tag and passes each device and functions node
 * inside it to ReadDevice and ReadFunctions. ReadDevice fills the shared device record and
 * ReadFunctions fills the functions table, while ReadParts and ReadPara add frame parts and
 * function parameters in document order. Each part, parameter and event names a procedure by
 * numeric id, which is bound through the Protocol. Loading stops with an exception on an
 * unregistered id, a repeated function code or a frame max_size below 64.
 */
using System;
using System.Xml;

namespace CommunicationDLL {
    class ImportXML {

        /// <summary>
        /// This is the caller's own object, since Protocol is a reference type, so every value read
        /// lands there directly.
        /// </summary>
        private Protocol protocol = null;

        internal ImportXML(ref Protocol p) { protocol = p; }

        internal void Load() {
            try {
                XmlReader reader = XmlReader.Create(protocol.XML_file);
                while (reader.Read()) {
                    // IsStartElement first skips whitespace and similar nodes, so only the
                    // protocol opening tag matches here. Elements outside protocol are ignored.
                    if (reader.Name == @"protocol" && reader.IsStartElement()) {
                        // The subtree reader ends at the protocol end tag, so the device and
                        // functions handlers see only children of this element.
                        XmlReader tmpreader = reader.ReadSubtree();
                        while (tmpreader.Read()) {
                            if (tmpreader.Name == @"device") ReadDevice(ref tmpreader);
                            else if (tmpreader.Name == @"functions") ReadFunctions(ref tmpreader);
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Appends one Part for each part element below the current node, so a frame's parts keep
        /// their XML order. The proc attribute is a numeric id that bind_proc attaches to the part,
        /// and an id it rejects aborts loading.
        /// </summary>
        private void ReadParts(ref XmlReader rd, ref Protocol.Device.Frame frame) {
            XmlReader tmprd = rd.ReadSubtree();
            while (tmprd.Read()) {
                if (tmprd.Name == @"part") {
                    Protocol.Device.Frame.Part part = new Protocol.Device.Frame.Part();
                    part.name = tmprd.GetAttribute(@"name");
                    part.length = Utils.to_int(tmprd.GetAttribute(@"length"));
                    part.fill = Utils.to_byte(tmprd.GetAttribute(@"fill"));
                    part.endian = Utils.to_byte(tmprd.GetAttribute(@"endian"));
                    if (!protocol.bind_proc(ref part, Utils.to_uint32(tmprd.GetAttribute(@"proc"))))
                        throw new Exception("unknown procedure: Frame.Part");
                    part.value = Utils.to_bytes(tmprd.GetAttribute(@"value"));
                    frame.parts.AddLast(part);
                }// end if
            }
        }

        /// <summary>
        /// Handles a device start tag and does nothing for any other node. The name, typeid and
        /// endian children are read from their value attribute. Each send_frame or receive_frame
        /// child becomes a Frame together with its parts.
        /// </summary>
        private void ReadDevice(ref XmlReader rd) {
            if (rd.Name == "device" && rd.IsStartElement()) {
                XmlReader tmprd = rd.ReadSubtree();
                while (tmprd.Read()) {
                    if (tmprd.Name == "name")
                        protocol.device.name = tmprd.GetAttribute(@"value");
                    else if (tmprd.Name == @"typeid")
                        protocol.device.type_id = Utils.to_uint32(tmprd.GetAttribute(@"value"));
                    else if (tmprd.Name == @"endian")
                        protocol.device.endian = Utils.to_byte(tmprd.GetAttribute(@"value"));
                    else if (tmprd.Name == "send_frame" || tmprd.Name == "receive_frame") {
                        Protocol.Device.Frame frame = new Protocol.Device.Frame();
                        frame.length = Utils.to_int(tmprd.GetAttribute(@"length"));
                        frame.fill = Utils.to_byte(tmprd.GetAttribute(@"fill"));
                        frame.max_size = Utils.to_uint32(tmprd.GetAttribute(@"max_size"));
                        // This check runs before the parts are parsed, so a too-small frame fails
                        // without reading them.
                        if (frame.max_size < 64) throw new Exception("frame.max_size is too small.");
                        ReadParts(ref tmprd, ref frame);
                        // Any frame element not named send_frame is stored as receive_frame. A
                        // second element of the same kind replaces the first.
                        if (tmprd.Name == @"send_frame") protocol.device.send_frame = frame;
                        else protocol.device.receive_frame = frame;
                    }
                }

                // 如果receive_frame为空，则置为send_frame
                if (protocol.device.receive_frame == null) protocol.device.receive_frame = protocol.device.send_frame;

            }
        }

        /// <summary>
        /// Fills one send or receive declaration. pre_event binds with true and post_event with
        /// false. Each para element appends a FuncPara in document order.
        /// </summary>
        private void ReadPara(ref XmlReader rd, ref Protocol.Function.Decl decl) {
            XmlReader tmprd = rd.ReadSubtree();
            while (tmprd.Read()) {
                if (tmprd.Name == @"pre_event") {
                    if (!protocol.bind_event(ref decl, true, Utils.to_uint32(tmprd.GetAttribute(@"proc"))))
                        throw new Exception("procedure unregisted: decl.pre_event");
                }// 函数参数变量
                else if (tmprd.Name == "para") {
                    Protocol.Function.Decl.FuncPara funcpara = new Protocol.Function.Decl.FuncPara();
                    funcpara.name = tmprd.GetAttribute(@"name");
                    funcpara.length = Utils.to_int(tmprd.GetAttribute(@"length"));
                    funcpara.fill = Utils.to_byte(tmprd.GetAttribute(@"fill"));
                    funcpara.endian = Utils.to_byte(tmprd.GetAttribute(@"endian"));

                    if (!protocol.bind_proc(ref funcpara, Utils.to_uint32(tmprd.GetAttribute(@"proc"))))
                        throw new Exception("procedure unregisted: function.para.proc");

                    decl.paras.AddLast(funcpara);
                }
                else if (tmprd.Name == @"post_event") {
                    if (!protocol.bind_event(ref decl, false, Utils.to_uint32(tmprd.GetAttribute(@"proc"))))
                        throw new Exception("procedure unregisted: decl.pre_event");
                }
            }// end of while
        }

        /// <summary>
        /// Each function element yields a Function keyed by its code attribute. Its send and
        /// receive children fill send_para and receive_para through ReadPara. The duplicate check
        /// runs only after those children are parsed, and a repeated code throws while the first
        /// definition stays in place.
        /// </summary>
        private void ReadFunctions(ref XmlReader rd) {
            XmlReader tmprd = rd.ReadSubtree();
            while (tmprd.Read()) {
                if (tmprd.Name == @"function") {
                    Protocol.Function function = new Protocol.Function();
                    function.func_code = Utils.to_int(tmprd.GetAttribute(@"code"));
                    function.func_name = tmprd.GetAttribute(@"name");
                    XmlReader funcrd = tmprd.ReadSubtree();
                    while (funcrd.Read()) {
                        if (funcrd.Name == @"send")
                            ReadPara(ref funcrd, ref function.send_para);
                        else if (funcrd.Name == @"receive")
                            ReadPara(ref funcrd, ref function.receive_para);
                    }

                    if (protocol.functions.ContainsKey(function.func_code))
                        throw new Exception("function code existed: " + function.func_code);

                    protocol.functions.Add(function.func_code, function);
                    // The name is registered under the same code, only after the table entry is
                    // added.
                    protocol.reg_func_name(function.func_code, function.func_name);
                }
            }// end while
        }
    }
}
