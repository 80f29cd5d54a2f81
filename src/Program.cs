/*
 * Converts text between paired .dir/.img archives and folders of editable .txt files, in both
 * directions. Main dispatches each dropped path: a path with no extension is treated as a folder
 * to pack, and a .img or .dir path is unpacked. ExtrairTexto reads the .dir index to find each
 * entry's name and its size in 2048-byte blocks, then writes each entry's strings as ID=text
 * lines. CompilarTexto rebuilds both archives in memory from those lines and writes them beside
 * the folder as .img.gv and .dir.gv.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Bully
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                foreach (string fileItem in args)
                {
                    FileInfo fileInfo = new FileInfo(fileItem);
                    // Extension is empty for folder paths, so a dropped folder is routed here to
                    // be packed.
                    if (fileInfo.Extension == "")
                    {
                        Console.WriteLine("\r\nCompilando Texto para o Arquivo {0}", fileInfo.Name);
                        CompilarTexto(fileItem);
                    }
                    else if (fileInfo.Extension == ".img" || fileInfo.Extension == ".dir")
                    {
                        Console.WriteLine("\r\nExtraindo Texto do Arquivo {0}", fileInfo.Name);
                        ExtrairTexto(fileItem);
                    }
                    else
                    {
                        Console.WriteLine("\r\nArquivo não suportado\r\n");
                    }
                }
            }
            else
            {
                Console.WriteLine("---------------------------------------\r\nExtrator/Compilador Bully 1.01 - Renmevan\r\n---------------------------------------\r\n         - AlreTia Brasil -\r\n\r\nArraste e solte os arquivos .IMG/.DIR ou\r\n a pasta com os textos sobre o programa\r\n");
            }
            Console.Write("\r\nPressione ENTER para sair");
            Console.Read();
        }

        /// <summary>
        /// Unpacks an archive pair into a folder named after it, one .txt per index record, with
        /// each string on its own line.
        /// </summary>
        static void ExtrairTexto(string file)
        {
            string fileName = Path.GetFileNameWithoutExtension(file);
            string filePath = Path.GetDirectoryName(file);

            if (File.Exists(filePath + @"\" + fileName + ".dir") && File.Exists(filePath + @"\" + fileName + ".img"))
            {
                FileStream fileDir = new FileStream(filePath + @"\" + fileName + ".dir", FileMode.Open, FileAccess.Read, FileShare.None);
                BinaryReader binDir = new BinaryReader(fileDir, Encoding.Default);

                List<int> offset = new List<int>();
                List<string> idarq = new List<string>();

                // Each .dir record is 32 bytes: a starting-block int that is skipped, a block
                // count that becomes the entry length in bytes, and a 24-byte null-padded name.
                while (binDir.PeekChar() != -1)
                {
                    binDir.ReadInt32();
                    offset.Add(binDir.ReadInt32() * 2048);
                    idarq.Add(Encoding.Default.GetString(binDir.ReadBytes(24)).TrimEnd('\0'));
                }
                binDir.Close();
                fileDir.Close();

                FileStream fileImg = new FileStream(filePath + @"\" + fileName + ".img", FileMode.Open, FileAccess.Read, FileShare.None);
                BinaryReader binImg = new BinaryReader(fileImg, Encoding.UTF8);

                Directory.CreateDirectory(filePath + @"\" + fileName);

                for (int idOffset = 0; idOffset < offset.Count; idOffset++)
                {
                    StringBuilder txtHeader = new StringBuilder();

                    // The entry's start is kept so the final seek can jump a whole entry ahead,
                    // past its padding, whatever the header reading consumed.
                    long offRead = binImg.BaseStream.Position;

                    // The fields read here sit at entry offsets 0x0C (text size), 0x10 (skipped)
                    // and 0x14 (string count); the 16-byte skip lands on the text block at 0x28.
                    binImg.BaseStream.Position += 12;
                    int txtSize = binImg.ReadInt32();
                    binImg.ReadInt32(); //lSize
                    int qtdLoc = binImg.ReadInt32();
                    binImg.BaseStream.Position += 16;

                    byte[] txtHeaderByte = binImg.ReadBytes(txtSize);

                    List<int> txtID = new List<int>();
                    List<int> txtIni = new List<int>();

                    // After the text block come qtdLoc pairs of ints: the string ID and its start
                    // offset within the text block.
                    for (int a = 0; a < qtdLoc; a++)
                    {
                        txtID.Add(binImg.ReadInt32());
                        txtIni.Add(binImg.ReadInt32());
                    }

                    for (int a = 0; a < txtID.Count; a++)
                    {
                        byte c = 0;
                        // Stored offsets point one byte before the text, so the search for the
                        // terminating null starts at txtIni + 1.
                        int txtFim = Array.IndexOf(txtHeaderByte, c, txtIni[a] + 1);

                        byte[] convString = Encoding.Convert(Encoding.UTF8, Encoding.Default, txtHeaderByte, txtIni[a] + 1, txtFim - txtIni[a] + 1);

                        // IDs are zero-padded to ten digits, for example 42 becomes 0000000042,
                        // and newlines become the {\n} token that CompilarTexto turns back into
                        // newlines.
                        txtHeader.AppendLine(txtID[a].ToString("D10") + "=" + Encoding.Default.GetString(convString).TrimEnd('\0').Replace("\n", "{\\n}"));
                    }

                    string txtFile = filePath + @"\" + fileName + @"\" + idarq[idOffset] + ".txt";
                    // Names come from the archive, so the file is written only if its full path
                    // resolves inside the output folder.
                    if (EstaDentroDaPasta(filePath + @"\" + fileName, txtFile))
                    {
                        File.WriteAllText(txtFile, txtHeader.ToString(), Encoding.Default);
                    }
                    else
                    {
                        Console.WriteLine("Entrada ignorada: {0}", idarq[idOffset]);
                    }

                    // For example, an entry of 2 blocks moves the stream to offRead + 4096, the
                    // start of the next entry.
                    binImg.BaseStream.Position = offRead + offset[idOffset];
                }

                binImg.Close();
                fileImg.Close();
            }
            else
            {
                Console.WriteLine("Coloque os arquivos .dir e .img com mesmo nome na mesma pasta\r\n");
            }
        }

        /// <summary>
        /// The trailing separator keeps a sibling such as C:\a\bc from matching the base C:\a\b
        /// through a shared prefix.
        /// </summary>
        private static bool EstaDentroDaPasta(string pasta, string caminho)
        {
            string basePath = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(caminho).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Rebuilds the archive pair from a folder, one entry per file, in the layout ExtrairTexto
        /// reads.
        /// </summary>
        static void CompilarTexto(string pasta)
        {
            string fileName = Path.GetFileNameWithoutExtension(pasta);
            string filePath = Path.GetDirectoryName(pasta);

            MemoryStream memImg = new MemoryStream();
            MemoryStream memDir = new MemoryStream();
            BinaryWriter binImg = new BinaryWriter(memImg, Encoding.UTF8);
            BinaryWriter binDir = new BinaryWriter(memDir, Encoding.Default);

            string[] filesText = Directory.GetFiles(pasta);
            // Entries are written in sorted file-name order, which fixes their order in both
            // outputs.
            Array.Sort(filesText);

            int dirOffset = 0;
            int dirPrevOffset = 0;

            for (int fileWrite = 0; fileWrite < filesText.Length; fileWrite++)
            {
                // The entry's start in the image is noted so its block count can be worked out
                // after padding.
                dirPrevOffset = (int)memImg.Length;

                binImg.Write(0xABCD1234); //00-03
                binImg.Write(1); //04-07
                binImg.Write(0); //08-0B

                StringBuilder txtHeader = new StringBuilder();

                List<int> txtLoc = new List<int>();
                List<int> txtIni = new List<int>();

                int txtInit = 0;

                string[] txtLines = File.ReadAllLines(filesText[fileWrite], Encoding.Default);
                for (int line = 0; line < txtLines.Length; line++)
                {
                    // The recorded offset is the entry start plus one, matching the txtIni + 1
                    // search in ExtrairTexto.
                    txtIni.Add(txtInit + 1);

                    string[] txtSplit = txtLines[line].Split(new char[] { '=' }, 2);
                    // Only the first '=' splits the line, so the text may itself contain '='; the
                    // ID part must parse as an int.
                    txtLoc.Add(int.Parse(txtSplit[0]));

                    byte[] txtGetBytes = Encoding.Default.GetBytes(txtSplit[1].Replace("{\\n}", "\n"));
                    // Default bytes are converted into UTF-8, then carried through a Default string.
                    // Round-tripping depends on Default mapping each byte back to itself.
                    byte[] txtConvert = Encoding.Convert(Encoding.Default, Encoding.UTF8, txtGetBytes);

                    txtHeader.Append("ÿÿ");
                    txtHeader.Append(Encoding.Default.GetString(txtConvert));
                    txtHeader.Append('\0');

                    // An entry takes 2 + length + 1 characters; the added nulls bring it up to the
                    // next multiple of 4 and add a full 4 when it is already aligned. For length
                    // 5: 8 characters, txtFit 0, 4 nulls, 12 in all. For length 6: 9, txtFit 1, 3
                    // nulls, 12.
                    int txtFit = (txtConvert.Length + 3) % 4;
                    if (4 - txtFit > 0)
                    {
                        txtHeader.Append('\0', 4 - txtFit);
                    }

                    txtInit = txtHeader.Length;
                }

                binImg.Write(txtHeader.Length); //0C-0F txtHeaderSize
                // Each string adds an ID/offset pair of two ints, hence 8 bytes per line.
                binImg.Write(txtLines.Length * 8); //10-13 lSize
                binImg.Write(txtLines.Length); //14-17 SpeakCount
                binImg.Write(2); //18-1B
                binImg.Write(0); //1C-1F Zero 
                binImg.Write(0x4442); //20-23
                binImg.Write(0); //24-27 Zero
                binImg.Write(Encoding.Default.GetBytes(txtHeader.ToString())); //28-...

                for (int speak = 0; speak < txtLoc.Count; speak++)
                {
                    binImg.Write(txtLoc[speak]);
                    binImg.Write(txtIni[speak]);
                }

                //Padding
                long memOffset = binImg.BaseStream.Position;
                // Padding in 4-byte writes reaches the 2048 boundary exactly because the 40-byte
                // header, the 4-aligned text and the 8-byte pairs keep the position a multiple of
                // 4.
                while (memOffset % 2048 != 0)
                {
                    binImg.Write(0);
                    memOffset = binImg.BaseStream.Position;
                }

                int writeOffset = (int)memImg.Length;
                // For example, an entry that grew the image from 4096 to 10240 bytes spans 3
                // blocks.
                int differ = (writeOffset - dirPrevOffset) / 2048;

                //Escrever o binário do DIR
                binDir.Write(dirOffset);
                binDir.Write(differ);

                // The running block counter gives each record the starting block of its entry.
                dirOffset += differ;

                // Names are padded or cut to exactly 24 bytes, so each record stays 32 bytes.
                binDir.Write(Encoding.Default.GetBytes(Path.GetFileNameWithoutExtension(filesText[fileWrite]).PadRight(24, '\0')), 0, 24);
            }

            // The new files carry a .gv suffix, so the archives in the same folder are not
            // overwritten.
            File.WriteAllBytes(filePath + @"\" + fileName  + ".img.gv", memImg.ToArray());
            File.WriteAllBytes(filePath + @"\" + fileName  + ".dir.gv", memDir.ToArray());

            binDir.Close(); memDir.Close();
            binImg.Close(); memImg.Close();
        }
    }
}
