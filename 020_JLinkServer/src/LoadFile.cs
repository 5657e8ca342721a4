/*
 * Downloads a flash loader into target RAM over J-Link and drives its functions to erase and
 * program a user hex image. The constructor starts StartLoad on a worker thread at once; Show
 * displays the progress dialog and returns iResult after it closes. StartLoad keeps a fixed order:
 * place the loader, parse the user file, point R9 at the FlashDevice record, Init, erase, program
 * frame by frame, UnInit. The first failure marks progress "Error" and stops. Each loader call
 * sets PC, LR, SP and argument registers, runs the core and reads R0 back, where 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace JLinkServer
{
	public class LoadFile
	{
		#region  Member Variables

    private readonly string FileName;
    private readonly IapInfo iap;
    private HexFile user_hex;
    private IProgressBar LoadProgress;
    /// <summary>
    /// Result of the last StartLoad step; Show returns it once the dialog closes.
    /// </summary>
    public int iResult;

    private uint rom_size = 0x10000;

		public enum EraseType
		{
			EraseAll,
			EraseSector,
			NoErase
		}

		private EraseType erase_type = EraseType.EraseAll;
    #endregion
		public LoadFile()
		{

		}

    /// <summary>
    /// A null bar gets a ProgressForm bound to this loader. The load thread starts before Show is
    /// called, so progress updates can arrive before the dialog is visible.
    /// </summary>
    public LoadFile(string FileName, string IapFile,uint rom_size, EraseType erase_type, IProgressBar bar)
		{
			this.FileName = FileName;
      iap = new IapInfo(IapFile);
			this.rom_size = rom_size;
			this.erase_type = erase_type;
			if (bar != null) {
        LoadProgress = bar;
      } else {
        LoadProgress = new ProgressForm(this);
			}

      Thread thrLoadThread = new Thread(StartLoad);
      thrLoadThread.Start();

		}

    public int InitR9(uint addr) {
      int res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R9, addr);
      return res;
    }

    public void StartLoad() {
      iResult = LoadIap();
      if (!Constants.Succeed(iResult)) {
        LoadProgress.UpdateState("Error", 0);
        Logger.LogError(Constants.EINTERNAL, iResult);
        return;
      }

      iResult = LoadHexFile();
      if (!Constants.Succeed(iResult)) {
        LoadProgress.UpdateState("Error", 0);
        Logger.LogError(Constants.EINTERNAL, iResult);
        return;
      }
      // R9 gets the RAM address of the FlashDevice record inside the loaded image, whose base is
      // ram_start + 0x10.
      InitR9(Iap.ram_start + 0x10u + Iap.iap_flash_device);
     

			//doInit
      iResult = ExecFunc(Iap.iap_init);
      if (!Constants.Succeed(iResult)) {
        LoadProgress.UpdateState("Error", 0);
        Logger.LogError(Constants.EINIT, iResult);
        return;
      }

			//doErase
      
      iResult = Erase();
			if (!Constants.Succeed(iResult)) {
				LoadProgress.UpdateState("Error", 0);
				Logger.LogError(Constants.EERASE, iResult);
				return;
			}
		

      iResult = LoadUserFile();
      if (!Constants.Succeed(iResult)) {
        LoadProgress.UpdateState("Error", 0);
        Logger.LogError(Constants.ELOAD_FILE, iResult);
        return;
      }
      iResult = ExecFunc(Iap.iap_uninit);
      if (!Constants.Succeed(iResult)) {
        LoadProgress.UpdateState("Error", 0);
        Logger.LogError(Constants.EUNINIT, iResult);
      } else {
        LoadProgress.UpdateState("Complete", 100);
      }
    }

    public int Show() {
      LoadProgress.ShowDialog();
      return iResult;
    }

    #region Accessors
    public IapInfo Iap {
      get {
        return iap;
      }
    }


    #endregion

    /// <summary>
    /// Needs an existing loader file and a readable .map. It parses the loader hex, reads its
    /// sector table, then copies each frame to ram_start + 0x10 + the frame address. The GDB
    /// command parts are written afterwards at the addresses they carry. Any exception yields
    /// int.MinValue.
    /// </summary>
    public int LoadIap()
		{
      try {
        //1. check the Iap file
        if (Iap.filename == "" || !File.Exists(Iap.filename)) {
          Logger.LogError(Constants.EIAP_INVALID_FILE,int.MinValue);
          return Constants.EIAP_INVALID_FILE;
        }

        if (!Iap.LoadFromMap()) {
          Logger.LogError(Constants.EREAD_IAP_FUNC,int.MinValue);
          return Constants.EREAD_IAP_FUNC;
        }


        //2. parse the iap file
        HexFile iap_file = new HexFile();
        if (!iap_file.load_hex(Iap.filename, 0x10000u, 0xFF, 0u, 0x10000u, 0x400u)) {
          Logger.LogError(Constants.EPARSE_IAP,int.MinValue);
          return Constants.EPARSE_IAP;
        }

        iap_file.fill_jlink_buf();

				//2.5 read the sectors
				Iap.LoadSectors(iap_file);

        //3. download the iap file to the ram
        bool more = true;

        while (more) {
          uint addr = 0;
          byte progress = 0;
          byte[] buffer = iap_file.get_jlink_frame_data(ref addr, ref progress, ref more,false);
          if (buffer != null) {
            //wirte just the data
            uint Addr = Iap.ram_start + 0x10u + addr;
            int res = JLINKARM.WriteMem(Addr, (UInt32)buffer.Length, buffer);
    
            if (!Constants.Succeed(res)) {
              Logger.LogError(Constants.EWRITE_MEM, res);
              LoadProgress.UpdateState("Error", 0);
              return Constants.EWRITE_MEM;
            }
          }
					//Cancel
					if (LoadProgress.State == "Cancel") {
						return Constants.EUSER_CANCEL;
					}
            LoadProgress.UpdateState("下载 Iap", progress);
        }

        //load for the gdb
        HexFile.Part[] parts = iap_file.GetGDBCmd(Iap.ram_start + 0x10u, Iap.ram_start);

        foreach (HexFile.Part part in parts) {
          int res = JLINKARM.WriteMem(part.address, (UInt32)part.buf.Length, part.buf);
          if (!Constants.Succeed(res)) {
            Logger.LogError(Constants.EWRITE_MEM,res);
            return Constants.EWRITE_MEM;
          }
        }
        
        return Constants.ERR_SUCCESS;
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return int.MinValue;
    }

    /// <summary>
    /// EraseAll runs the loader's chip-erase entry. EraseSector asks the user image which of
    /// iap.sectors it touches and erases each by its start, stopping at the first failure. NoErase
    /// does nothing. The EraseSector case needs LoadHexFile and LoadSectors to have run first.
    /// </summary>
    public int Erase()
		{
      if (erase_type == EraseType.EraseAll) {
        return ExecFunc(Iap.iap_erase);
      } else if (erase_type == EraseType.EraseSector) {
				List<Tuple<uint, uint>> erase_sectors = user_hex.get_jlink_data_sectors(iap.sectors);
				foreach (Tuple<uint, uint> sector in erase_sectors) {
					int iRes = EraseSector(sector.Item1);
					if (!Constants.Succeed(iRes)) {
						return iRes;
					}
				}		
      } 
      return Constants.ERR_SUCCESS;
    }

    /// <summary>
    /// Passes rom_size for two of the load_hex limits. A missing file returns the same code it
    /// logs; a parse failure returns ELOAD_FILE without logging.
    /// </summary>
    private int LoadHexFile()
		{
			if (FileName == "" || !System.IO.File.Exists(FileName)) {
        Logger.LogError(-2147483637,int.MinValue);
        return -2147483637;
			} 
      user_hex	= new HexFile();
			if (!user_hex.load_hex(FileName, rom_size, 255, 0, rom_size, 0x400)) {
				return Constants.ELOAD_FILE;
			}

			user_hex.fill_jlink_buf();

			return Constants.ERR_SUCCESS;
		}

    /// <summary>
    /// Programs the user image one frame at a time through LoadFrame; the last argument tells the
    /// frame source whether sector erase is in use. Cancel and progress are checked only after a
    /// frame that had data.
    /// </summary>
    public int LoadUserFile()
		{
      try {
        bool more = true;

        while (more) {
          uint addr = 0;
          byte progress = 0;
          byte[] buffer = user_hex.get_jlink_frame_data(ref addr, ref progress, ref more, (erase_type == EraseType.EraseSector));

          if (buffer != null) {
            int res = LoadFrame(addr, buffer);
            if (!Constants.Succeed(res)) {
              LoadProgress.UpdateState("Error", 0);
              return Constants.EWRITE_MEM;
            }
						//Cancel
						if (LoadProgress.State == "Cancel") {
							return Constants.EUSER_CANCEL;
						}
            LoadProgress.UpdateState("下载用户程序", progress);
          }
        }
          return Constants.ERR_SUCCESS;
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return int.MinValue;
    }

    /// <summary>
    /// Runs the loader's ProgramPage on one frame. The data goes to iap_end_addr, then R0 = target
    /// address, R1 = length, R2 = data address and PC = the ProgramPage entry. SP sits 0x200 above
    /// the end of the data, so the stack stays clear of the buffer: a 0x400-byte frame with
    /// iap_end_addr 0x20000800 puts SP at 0x20000E00.
    /// </summary>
    public int LoadFrame(uint addresss, byte[] buffer)
		{
      try {
        int res = JLINKARM.WriteMem(Iap.iap_end_addr, (UInt32)buffer.Length, buffer);
        if (!Constants.Succeed(res)) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }
        // The set low bit of ram_start + 1 makes the routine return to the start of RAM in Thumb
        // state.
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R14, Iap.ram_start + 1u);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R0, addresss);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }


        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R1, (UInt32)buffer.Length);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R2, Iap.iap_end_addr);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        uint Entry = Iap.ram_start + 0x10u + Iap.iap_program_page;
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R15, Entry);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R13, Iap.iap_end_addr + (UInt32)buffer.Length + 0x200);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        // Runs the core from the PC set above, then spins on IsHalted until it returns nonzero.
        JLINKARM.GoEx(0xFFFFFFFF, 0);

        res = JLINKARM.IsHalted();
        while (res == 0) {
          if (!Constants.Succeed(res)) {
            Logger.LogError(Constants.EREAD_HALT, res);
            return Constants.EREAD_HALT;
          }
          res = JLINKARM.IsHalted();
        }

        //check self data
        res = (int)JLINKARM.ReadReg(JLINKARM.ARM_REG.R0);
        if (res != 0) {
          Logger.LogError(Constants.ELOAD_FILE_FUNC, int.MinValue);
          return Constants.ELOAD_FILE_FUNC;
        }

        return Constants.ERR_SUCCESS;
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return int.MinValue;
    }

    /// <summary>
    /// Same call pattern as ExecFunc, but R0 carries the sector address, and SP is fixed at
    /// iap_end_addr + 0x200 since no data buffer is placed there.
    /// </summary>
    public int EraseSector(uint address)
		{
      try {
        int res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R0, address);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        uint Entry = Iap.ram_start + 0x10u + Iap.iap_erase_sector;
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R15, Entry);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        var retAddr = Iap.ram_start + 0x01u;
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R14, retAddr);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R13, Iap.iap_end_addr + 0x200);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        //0xFFFFFFFF, can not reach the break point
        JLINKARM.GoEx(0xFFFFFFFF, 0);
        res = JLINKARM.IsHalted();
        while (res == 0) {
          if (!Constants.Succeed(res)) {
            Logger.LogError(Constants.EREAD_HALT, res);
            return Constants.EREAD_HALT;
          }
          res = JLINKARM.IsHalted();
        }
        res = (int)JLINKARM.ReadReg(JLINKARM.ARM_REG.R0);
        if (res != 0) {
          Logger.LogError(Constants.ELOAD_FILE_FUNC, int.MinValue);
          return Constants.ELOAD_FILE_FUNC;
        }

        return Constants.ERR_SUCCESS;
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return int.MinValue;
    }

    /// <summary>
    /// Calls a loader function by its offset from the image base (ram_start + 0x10), with R0 = 1 as
    /// its argument; used for Init, UnInit and chip erase. With ram_start 0x20000000 and Init at
    /// 0x01, PC becomes 0x20000011, and the odd address runs the code in Thumb state.
    /// </summary>
    public int ExecFunc(uint Entrance)
		{
      try {
        int res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R0, 1);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        uint Entry = Iap.ram_start + 0x10u + Entrance;
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R15, Entry);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        var retAddr = Iap.ram_start + 0x01u;
        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R14, retAddr);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }

        res = JLINKARM.WriteReg(JLINKARM.ARM_REG.R13, Iap.iap_end_addr + 0x200);
        if (res != 0) {
          Logger.LogError(-2147483624,res);
          return -2147483624;
        }
        
        //0xFFFFFFFF, can not reach the break point
        JLINKARM.GoEx(0xFFFFFFFF, 0);
        res = JLINKARM.IsHalted();
        while (res == 0) {
          if (!Constants.Succeed(res)) {
            Logger.LogError(Constants.EREAD_HALT, res);
            return Constants.EREAD_HALT;
          }
          res = JLINKARM.IsHalted();
        }


        //check self data
        res = (int)JLINKARM.ReadReg(JLINKARM.ARM_REG.R0);
        if (res != 0) {
          Logger.LogError(Constants.ELOAD_FILE_FUNC, int.MinValue);
          return Constants.ELOAD_FILE_FUNC;
        }

        return Constants.ERR_SUCCESS;
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return int.MinValue;
    }


  }
}
