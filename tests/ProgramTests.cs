/*
 * Runs the program's Main inside the test process, with its console redirected, against files
 * built in a fresh temporary folder, and checks its console text and the files it writes.
 * CriarPasta writes source .txt files in code page 1252. Rodar compiles a folder into .img.gv and
 * .dir.gv files beside it, and CompilarPar renames those into an .img/.dir pair for extraction.
 * The tests cover the banner, the binary layout, a full round trip, truncation of long names, and
 * inputs that fail without stopping the ones after them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Bully.Tests
{
    // Runs the program's own Main in process, as a user's drop does, on files made in a temporary
    // folder. All tests stay in this class because they share the console.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Source and extracted .txt files use code page 1252, while the .img stores text as UTF-8,
        /// so 'á' is one byte on disk but two bytes in the image.
        /// </summary>
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, created by
        /// the constructor and removed by Dispose.
        /// </summary>
        readonly string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(raiz);
        }

        public void Dispose()
        {
            // The delete is recursive because it must also remove the compiled pairs and the
            // folders that extraction creates.
            Directory.Delete(raiz, true);
        }

        /// <summary>
        /// Saves both console streams and captures stdout in a StringWriter. The finally block
        /// restores the streams even if Main throws, so one failing test doesn't leave the console
        /// redirected for the next.
        /// </summary>
        static string Rodar(params string[] args)
        {
            TextReader entrada = Console.In;
            TextWriter saida = Console.Out;
            StringWriter texto = new StringWriter();
            // Gives the program one line to read at its closing ENTER prompt.
            Console.SetIn(new StringReader("\n"));
            Console.SetOut(texto);
            try
            {
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"), args);
            }
            finally
            {
                Console.SetIn(entrada);
                Console.SetOut(saida);
            }
            return texto.ToString();
        }

        string CriarPasta(string nome, params string[] arquivos)
        {
            string pasta = Path.Combine(raiz, nome);
            Directory.CreateDirectory(pasta);
            // The arguments come in pairs of file name and contents, so an odd count throws on the
            // last name.
            for (int i = 0; i < arquivos.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(pasta, arquivos[i] + ".txt"), arquivos[i + 1], Ansi);
            }
            return pasta;
        }

        // Compiles a folder and renames its .gv output to the pair that the extractor takes.
        string CompilarPar(string pasta, string nome)
        {
            Rodar(pasta);
            // Compiling folder X writes X.img.gv and X.dir.gv next to it. The returned path has no
            // extension and also names the folder that extraction writes into.
            File.Move(pasta + ".img.gv", Path.Combine(raiz, nome + ".img"));
            File.Move(pasta + ".dir.gv", Path.Combine(raiz, nome + ".dir"));
            return Path.Combine(raiz, nome);
        }

        static string Linhas(params string[] linhas)
        {
            // Every line gets a newline, including the last one, which matches what extraction
            // writes.
            return string.Concat(linhas.Select(l => l + Environment.NewLine));
        }

        [Fact]
        public void SemArgumentoMostraBannerEEsperaEnter()
        {
            string saida = Rodar();

            Assert.Contains("Extrator/Compilador Bully 1.01", saida);
            Assert.Contains("Arraste e solte os arquivos .IMG/.DIR", saida);
            // EndsWith means nothing is printed after the prompt, not even a newline.
            Assert.EndsWith("Pressione ENTER para sair", saida);
        }

        [Fact]
        public void CompilarPastaGeraImgEDirNoFormato()
        {
            // B is given before A to show that records are sorted by name, and A's 3000-character
            // text needs two 2048-byte blocks.
            string pasta = CriarPasta("Textos",
                "B", Linhas("1=Olá", "2=linha{\\n}dois", "3="),
                "A", Linhas("10=" + new string('x', 3000)));

            Rodar(pasta);

            byte[] img = File.ReadAllBytes(pasta + ".img.gv");
            byte[] dir = File.ReadAllBytes(pasta + ".dir.gv");
            Assert.Equal(3 * 2048, img.Length);
            // There is one 32-byte .dir record per file: an Int32 start block, an Int32 block
            // count, then a 24-byte name padded with nulls.
            Assert.Equal(2 * 32, dir.Length);

            // Records in sorted order: A takes two blocks, so B starts at block 2.
            int[] blocos = { 0, 2, 2, 1 };
            string[] nomes = { "A", "B" };
            for (int r = 0; r < 2; r++)
            {
                Assert.Equal(blocos[2 * r], BitConverter.ToInt32(dir, 32 * r));
                Assert.Equal(blocos[2 * r + 1], BitConverter.ToInt32(dir, 32 * r + 4));
                Assert.Equal(nomes[r].PadRight(24, '\0'), Ansi.GetString(dir, 32 * r + 8, 24));
                // Each file's data starts with this little-endian marker in its first block.
                Assert.Equal(0xABCD1234u, BitConverter.ToUInt32(img, 2048 * blocos[2 * r]));
            }

            // B's texts after its 0x28-byte header: 0xFF 0xFF, UTF-8 bytes, a null, padded to 4.
            byte[] textos = Ansi.GetBytes("ÿÿOl..\0\0ÿÿlinha\ndois\0\0\0\0ÿÿ\0\0");
            // The placeholders become UTF-8 'á'. Each entry is padded to 4 bytes: "Olá" gives
            // 2+4+1=7, padded to 8; "linha\ndois" gives 2+10+1=13, padded to 16; the empty text
            // gives 3, padded to 4; 28 bytes in all.
            textos[4] = 0xC3;
            textos[5] = 0xA1;
            // The Int32 at header offset 0x0C holds that 28-byte total.
            Assert.Equal(textos.Length, BitConverter.ToInt32(img, 2 * 2048 + 0x0C));
            Assert.Equal(textos, img.Skip(2 * 2048 + 0x28).Take(textos.Length));
        }

        [Fact]
        public void ExtrairParDevolveOsTextos()
        {
            // The ids are written as ten zero-padded digits because the byte-for-byte comparison
            // expects extraction to write them that way; the {\n} escape also has to survive the
            // round trip.
            string a = Linhas("0000000001=Olá mundo", "0000000002=linha{\\n}dois", "0000000003=");
            string b = Linhas("0000000010=Fim");
            string par = CompilarPar(CriarPasta("Textos", "A", a, "B", b), "Par");

            string saida = Rodar(par + ".img");

            Assert.Contains("Extraindo Texto do Arquivo Par.img", saida);
            Assert.Equal(new[] { "A.txt", "B.txt" }, Directory.GetFiles(par).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Ansi.GetBytes(a), File.ReadAllBytes(Path.Combine(par, "A.txt")));
            Assert.Equal(Ansi.GetBytes(b), File.ReadAllBytes(Path.Combine(par, "B.txt")));
        }

        [Fact]
        public void NomeLongoECortadoEm24Bytes()
        {
            string longo = "Nome_de_arquivo_bem_comprido_demais";
            string par = CompilarPar(CriarPasta("Longo",
                "A", Linhas("0000000001=a"),
                longo, Linhas("0000000002=longo"),
                "Z", Linhas("0000000003=z")), "Par");
            Assert.Equal(3 * 32, new FileInfo(par + ".dir").Length);

            // Extraction starts here from the .dir half of the pair.
            Rodar(par + ".dir");

            Assert.Equal(Linhas("0000000001=a"), File.ReadAllText(Path.Combine(par, "A.txt"), Ansi));
            // The 35-character name is cut to its first 24 characters.
            Assert.Equal(Linhas("0000000002=longo"), File.ReadAllText(Path.Combine(par, longo.Substring(0, 24) + ".txt"), Ansi));
            Assert.Equal(Linhas("0000000003=z"), File.ReadAllText(Path.Combine(par, "Z.txt"), Ansi));
        }

        [Fact]
        public void CaminhosDeErroNaoParamOsSeguintes()
        {
            // This .img has no matching .dir.
            File.WriteAllText(Path.Combine(raiz, "Sozinho.img"), "");
            string mal = CompilarPar(CriarPasta("Fonte", "A", Linhas("1=x")), "Mal");
            // A .dir record whose name leads out of the output folder.
            byte[] dir = File.ReadAllBytes(mal + ".dir");
            // Overwrites the first record's name at offset 8 with a relative path that leads out
            // of the output folder.
            Ansi.GetBytes("..\\x".PadRight(24, '\0')).CopyTo(dir, 8);
            File.WriteAllBytes(mal + ".dir", dir);

            // One run receives an unsupported file, a lone .img and the altered pair, to show that
            // each error lets the later inputs be processed.
            string saida = Rodar(Path.Combine(raiz, "nota.bin"), Path.Combine(raiz, "Sozinho.img"), mal + ".img");

            Assert.Contains("Arquivo não suportado", saida);
            Assert.Contains("Coloque os arquivos .dir e .img com mesmo nome na mesma pasta", saida);
            Assert.False(Directory.Exists(Path.Combine(raiz, "Sozinho")));
            Assert.Contains("Entrada ignorada: ..\\x", saida);
            Assert.False(File.Exists(Path.Combine(raiz, "x.txt")));
            Assert.Empty(Directory.GetFiles(mal));
        }
    }
}
