/*
 * Converts terminal posts, strings of "#id,field,value" tokens, into flat XML-like fragments
 * wrapped in TeleEvento elements, and on the control path also updates command rows in
 * tTelecomando. PackXMLTeleEvento and PackXMLTeleEventoCtrl add the wrapper and call
 * ProcessaEvento, the second through ProcessaEventoCtrl, which first applies status and
 * call-progress updates. ProcessaEvento walks the tokens in order, keeps a few values in locals,
 * decodes the event complement with the matching decoder and turns every other token into a named
 * tag. Hex, bit and fixed-width helpers do the field decoding, several lookups query "dbZalnoNo",
 * and two static flags switch optional location tags on for every caller.
 */
using System;
using System.Collections.Generic;


namespace UtilsRoot {
	#region CTeleEvento
	/// <summary>
	/// All members are static, and the only fields are the two public string flags at the end of
	/// the class.
	/// </summary>
	class CProcessaEvento {
		
		/// <summary>
		///Converte String hexadecima para numero inteiro
		/// Retorna um numero tipo int se executar corretamente ou uma entrada contendo caracteres nao hexadecimais
		/// Retorna uma exceção se a String de entrada estiver vazia
		/// </summary>
		/// <param name="Entrada">String contendo numero hexadecimal</param>
		/// <returns>int</returns>
		static private int Hex2Int(string Entrada) {
			// int.Parse with HexNumber takes up to eight digits with no "0x" prefix and reads them
			// as a 32-bit two's-complement value, so "FFFFFFFF" gives -1 and "7FFFFFFF" gives
			// 2147483647. Non-hex characters or an empty string throw FormatException and more
			// than eight significant digits throw OverflowException; callers that want a fallback
			// catch these themselves.
			return int.Parse(Entrada, System.Globalization.NumberStyles.HexNumber);
		}
		
		
		/// <summary>
		/// Reads a 16-bit two's-complement value. Above 32767, subtracting one and flipping the low
		/// 16 bits gives 65536 minus the value, and the negation turns that into the value minus
		/// 65536. Example: "FFFF" is 65535, 65534 ^ 0xFFFF = 1, result -1; "8000" is 32768, 32767 ^
		/// 0xFFFF = 32768, result -32768. Values up to 32767 pass through unchanged.
		/// </summary>
		static private int SigHex2Int(string Entrada) {
			int sint = int.Parse(Entrada, System.Globalization.NumberStyles.HexNumber);
			if (sint > 32767) {
				sint--;
				sint = sint ^ 0xFFFF;
				sint = sint * (-1);
			}
			return sint;
		}
		
		/// <summary>
		///Converte String hexadecima para numero inteiro longo
		/// Retorna um numero tipo long se executar corretamente ou uma entrada contendo caracteres nao hexadecimais
		/// Retorna uma exceção se a String de entrada estiver vazia
		/// </summary>
		/// <param name="Entrada">String contendo numero hexadecimal</param>
		/// <returns>long</returns>
		static private long Hex2Long(string Entrada) {
			// Same parsing as Hex2Int with up to sixteen digits, so an eight-digit value such as
			// "80000000" stays positive at 2147483648 and only sixteen digits with the top bit set
			// come out negative.
			return long.Parse(Entrada, System.Globalization.NumberStyles.HexNumber);
		}
		
		/// <summary>
		/// Converte uma string que representa um inteiro em hexadecimal (32 bits) para o seu equivalente Single
		/// </summary>
		/// <param name="strHex">String que representa um inteiro em hexadecimal (32 bits)</param>
		/// <returns>Equivalente Single</returns>
		static private float HexToSingle(string strHex) {
			// Reinterprets eight hex digits as the bits of an IEEE 754 single. Example: "3F800000"
			// fills Buffer as 00 00 80 3F and yields 1.0f; "C0000000" yields -2.0f. The string
			// needs at least eight characters, otherwise Substring throws.
			System.Byte[] Buffer = new System.Byte[4];
			
			System.IntPtr baseIntPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
			float[] single = new Single[1];
			
			// The first hex pair goes into the last byte, so on a little-endian machine the text
			// is read most significant byte first, in the order it is written.
			Buffer[3] = ((System.Byte)(Hex2Int(strHex.Substring(0, 2))));
			Buffer[2] = ((System.Byte)(Hex2Int(strHex.Substring(2, 2))));
			Buffer[1] = ((System.Byte)(Hex2Int(strHex.Substring(4, 2))));
			Buffer[0] = ((System.Byte)(Hex2Int(strHex.Substring(6, 2))));
			// The bytes pass through unmanaged memory so that the second Marshal.Copy can read
			// them back as one float in the machine's layout.
			System.Runtime.InteropServices.Marshal.Copy(Buffer, 0, baseIntPtr, 4);
			System.Runtime.InteropServices.Marshal.Copy(baseIntPtr, single, 0, 1);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(baseIntPtr);
			return single[0];
		}
		
		/// <summary>
		/// Converte uma string que representa um inteiro em hexadecimal (64 bits) para o seu equivalente Double
		/// </summary>
		/// <param name="strHex">String que representa um inteiro em hexadecimal (64 bits)</param>
		/// <returns>Equivalente Double</returns>
		static private double HexToDouble(string strHex) {
			// Same as HexToSingle for sixteen digits and a double. Example: "3FF0000000000000"
			// gives 1.0 and "4024000000000000" gives 10.0.
			System.Byte[] Buffer = new System.Byte[8];			
			System.IntPtr baseIntPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
			double[] doble = new System.Double[1];
			
			// Same reversal as in HexToSingle, over eight bytes: the first pair becomes the most
			// significant byte.
			Buffer[7] = ((System.Byte)(Hex2Int(strHex.Substring(0, 2))));
			Buffer[6] = ((System.Byte)(Hex2Int(strHex.Substring(2, 2))));
			Buffer[5] = ((System.Byte)(Hex2Int(strHex.Substring(4, 2))));
			Buffer[4] = ((System.Byte)(Hex2Int(strHex.Substring(6, 2))));
			Buffer[3] = ((System.Byte)(Hex2Int(strHex.Substring(8, 2))));
			Buffer[2] = ((System.Byte)(Hex2Int(strHex.Substring(10, 2))));
			Buffer[1] = ((System.Byte)(Hex2Int(strHex.Substring(12, 2))));
			Buffer[0] = ((System.Byte)(Hex2Int(strHex.Substring(14, 2))));
			System.Runtime.InteropServices.Marshal.Copy(Buffer, 0, baseIntPtr, 8);
			System.Runtime.InteropServices.Marshal.Copy(baseIntPtr, doble, 0, 1);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(baseIntPtr);
			return doble[0];
		}
		
		static private string IntToHex(int Value, int Digits) {
			// "X" plus the width gives uppercase hex padded with zeros on the left, e.g.
			// IntToHex(1, 2) is "01" and IntToHex(0x72345, 5) is "72345"; wider values are written
			// in full, not cut.
			return Value.ToString("X" + Digits.ToString());
		}
		
		
		static private int StrToInt(string Entrada) {
			// Decimal, not hex: "12" gives 12, while "1A" or an empty string throws
			// FormatException, which several callers catch to mark a field as failed.
			return int.Parse(Entrada);
		}

		static private string IncSecao(string sXML, string sSecao, string sVar, string sVal)
		{
			// Builds " <SecaoVar> val </SecaoVar> " appended to sXML. Example: IncSecao("", "A_",
			// "B", "1") returns "  <A_B> 1 </A_B> ".
			const string tpl = "{0} <{1}{2}> {3} </{4}{5}> ";
			return string.Format(tpl, sXML, sSecao, sVar, sVal, sSecao, sVar);
		}

		/// <summary>
		/// Decodes a status complement of at least sixteen hex characters: chars 12-15 battery
		/// voltage, 8-11 panel voltage, 4-5 battery current, 2-3 temperature, char 1 a packed
		/// nibble and char 0 the battery level copied as is. Every tag gets the RISOLAR_ prefix
		/// through IncSecao.
		/// </summary>
		static private string Processa_Evt_StsSolar(int Evento, string ComplementoEvt)
		{
			string aux;
			int iAux, iPos;
			int iLng;
			double dVolt;
			string strXML = "";

			aux = ComplementoEvt;
			// Tenths of a volt: 0x007B = 123 prints as "12.3".
			dVolt = Hex2Int(aux.Substring(12,4)) / 10.0;
			// {0,7:N1} right-aligns in seven characters with one decimal and the current culture's
			// separators, so 12.3 becomes "   12.3".
			strXML = IncSecao(strXML, "RISOLAR_", "Tensao_Bat", string.Format("{0,7:N1}", dVolt));
			dVolt = Hex2Int(aux.Substring(8,4)) / 10.0;
			strXML = IncSecao(strXML, "RISOLAR_", "Tensao_Painel", string.Format("{0,7:N1}", dVolt));
			iPos = Hex2Int(aux.Substring(4,2));
			// Chars 4-5 and 2-3 are single bytes, so current and temperature range from 0 to 255
			// with no sign.
			strXML = IncSecao(strXML, "RISOLAR_", "Corrente_Bat", string.Format("{0}", iPos));
			iPos = Hex2Int(aux.Substring(2,2));
			strXML = IncSecao(strXML, "RISOLAR_", "Temperatura", string.Format("{0}", iPos));
			// Char 1 holds two 2-bit fields. Example 'D' (1101): the low bits 01 give Alimentacao
			// 1, and 1100 masked and divided by 4 gives Carregador 3.
			iAux = Hex2Int(aux.Substring(1,1));
			iLng = iAux & (Convert.ToInt32("0011",2));
			strXML = IncSecao(strXML, "RISOLAR_", "Alimentacao", string.Format("{0}", iLng));
			iPos  = iAux & (Convert.ToInt32("1100",2));
			iPos = iPos / 4;
			strXML = IncSecao(strXML, "RISOLAR_", "Carregador", string.Format("{0}", iPos));

			// Emitted raw, without hex conversion, so 'A' stays "A" rather than 10.
			strXML = IncSecao(strXML, "RISOLAR_", "Nivel_Bateria", aux.Substring(0,1));
			return strXML;
		}
		
		
		/// <summary>
		/// Decodes a sixteen-character sensor block: chars 0-7 interval, 8-11 value in signed
		/// tenths, char 13 a flag nibble, char 14 alarm action and char 15 code. Each field is
		/// appended as a Temperatura_* tag, and fields past the end of a short complement fall back
		/// to defaults.
		/// </summary>
		static private string Processa_Evt_Temperatura(string ComplementoEvt) {
			byte nTemperatureTech;
			byte nTemperatureCtrl;
			byte nTemperatureValid;
			string Resultado = "";

			int nIntervalo;
			byte nAcaoAlarme;
			byte nCodigo;
			double dcNivel;
			int iAux;

			// This read comes before any length check, so a complement shorter than fourteen
			// characters throws here; ProcessaEvento does not catch it for this event.
			iAux = Hex2Int(ComplementoEvt.Substring(13, 1));
			nTemperatureValid = (byte) iAux;
			// Shifting the byte left then right keeps a single bit: bit 0 for validity here, bit 1
			// for control below (shift 6 then 7), and bits 2-3 for technology (shift right 2).
			// Example nibble 'B' (1011): validity 1, control 1, technology 2.
			nTemperatureValid <<= 7; nTemperatureValid >>= 7;
			Resultado = Resultado + " <Temperatura_Validade> " + nTemperatureValid.ToString() + " </Temperatura_Validade> ";
			nTemperatureCtrl = (byte) iAux;
			nTemperatureCtrl <<= 6; nTemperatureCtrl >>= 7;
			Resultado = Resultado + " <Temperatura_Controle> " + nTemperatureCtrl.ToString() + " </Temperatura_Controle> ";
			nTemperatureTech = (byte) iAux;
			nTemperatureTech >>= 2;
			Resultado = Resultado + " <Temperatura_Tecnologia> " + nTemperatureTech.ToString() + " </Temperatura_Tecnologia> ";
			// Value "FF9C" reads as -100 and prints as -10. When the block is short or the
			// validity bit is 0, the value becomes -10000 and prints as -1000, which marks the
			// reading as absent.
			if(ComplementoEvt.Length >= 12)
				dcNivel = SigHex2Int(ComplementoEvt.Substring(8, 4));
			else
				dcNivel = -10000.0;
			if(nTemperatureValid == 0) dcNivel = -10000.0;
			// double.ToString uses the current culture, so the decimal separator in the output
			// depends on the host settings.
			Resultado = Resultado + " <Temperatura_Valor> " + (dcNivel / 10.0).ToString() + " </Temperatura_Valor> ";
			// The interval goes through Hex2Int, so eight digits with the top bit set come out
			// negative.
			if(ComplementoEvt.Length >= 8)
				nIntervalo = Hex2Int(ComplementoEvt.Substring(0, 8));
			else
				nIntervalo = 0;
			Resultado = Resultado + " <Temperatura_Intervalo> " + nIntervalo.ToString() + " </Temperatura_Intervalo> ";
			// Each trailing nibble is read only when the complement reaches that far; absent ones
			// print as 0.
			if(ComplementoEvt.Length >= 15)
				nAcaoAlarme = (byte)Hex2Int(ComplementoEvt.Substring(14, 1));
			else
				nAcaoAlarme = 0;
			Resultado = Resultado + " <Temperatura_AcaoAlarme> " + nAcaoAlarme.ToString() + " </Temperatura_AcaoAlarme> ";
			if(ComplementoEvt.Length >= 16)
				nCodigo = (byte)Hex2Int(ComplementoEvt.Substring(15, 1));
			else
				nCodigo = 0;
			Resultado = Resultado + " <Temperatura_Codigo> " + nCodigo.ToString() + " </Temperatura_Codigo> ";
			return Resultado;
		}
		
		
		/// <summary>
		/// Decodes a 32-character complement holding two sensor blocks with the layout of
		/// Processa_Evt_Temperatura: chars 16-31 are the temperature block and chars 0-15 the
		/// humidity block. The temperature tags come first, then the same fields with the Umidade_
		/// prefix.
		/// </summary>
		static private string Processa_Evt_TemperaturaUmidade(string ComplementoEvt) {
			byte nTemperatureTech;
			byte nTemperatureCtrl;
			byte nTemperatureValid;
			string Resultado = "";
			
			int nIntervalo;
			byte nAcaoAlarme;
			byte nCodigo;
			double dcNivel;
			int iAux;
			
			// Adds 16 to every temperature offset, so the flag nibble comes from char 29 and the
			// value from chars 24-27.
			int iIndexAux = 16;
			
			// Char 29 is read with no length guard, so the complement needs at least thirty
			// characters or this throws.
			iAux = Hex2Int(ComplementoEvt.Substring(13 + iIndexAux, 1));
			nTemperatureValid = (byte) iAux;
			nTemperatureValid <<= 7; nTemperatureValid >>= 7;
			Resultado = Resultado + " <Temperatura_Validade> " + nTemperatureValid.ToString() + " </Temperatura_Validade> ";
			nTemperatureCtrl = (byte) iAux;
			nTemperatureCtrl <<= 6; nTemperatureCtrl >>= 7;
			Resultado = Resultado + " <Temperatura_Controle> " + nTemperatureCtrl.ToString() + " </Temperatura_Controle> ";
			nTemperatureTech = (byte) iAux;
			nTemperatureTech >>= 2;
			Resultado = Resultado + " <Temperatura_Tecnologia> " + nTemperatureTech.ToString() + " </Temperatura_Tecnologia> ";
			if(ComplementoEvt.Length >= 12)
				dcNivel = SigHex2Int(ComplementoEvt.Substring(8 + iIndexAux, 4));
			else
				dcNivel = -10000.0;
			if(nTemperatureValid == 0) dcNivel = -10000.0;
			Resultado = Resultado + " <Temperatura_Valor> " + (dcNivel / 10.0).ToString() + " </Temperatura_Valor> ";
			if(ComplementoEvt.Length >= 8)
				nIntervalo = Hex2Int(ComplementoEvt.Substring(0 + iIndexAux, 8));
			else
				nIntervalo = 0;
			Resultado = Resultado + " <Temperatura_Intervalo> " + nIntervalo.ToString() + " </Temperatura_Intervalo> ";
			if(ComplementoEvt.Length >= 15)
				nAcaoAlarme = (byte)Hex2Int(ComplementoEvt.Substring(14 + iIndexAux, 1));
			else
				nAcaoAlarme = 0;
			Resultado = Resultado + " <Temperatura_AcaoAlarme> " + nAcaoAlarme.ToString() + " </Temperatura_AcaoAlarme> ";
			if(ComplementoEvt.Length >= 16)
				nCodigo = (byte)Hex2Int(ComplementoEvt.Substring(15 + iIndexAux, 1));
			else
				nCodigo = 0;
			Resultado = Resultado + " <Temperatura_Codigo> " + nCodigo.ToString() + " </Temperatura_Codigo> ";
	
			
			
			//umidade
			iIndexAux = 0;
			iAux = Hex2Int(ComplementoEvt.Substring(13 + iIndexAux, 1));
			nTemperatureValid = (byte) iAux;
			nTemperatureValid <<= 7; nTemperatureValid >>= 7;
			Resultado = Resultado + " <Umidade_Validade> " + nTemperatureValid.ToString() + " </Umidade_Validade> ";
			nTemperatureCtrl = (byte) iAux;
			nTemperatureCtrl <<= 6; nTemperatureCtrl >>= 7;
			Resultado = Resultado + " <Umidade_Controle> " + nTemperatureCtrl.ToString() + " </Umidade_Controle> ";
			nTemperatureTech = (byte) iAux;
			nTemperatureTech >>= 2;
			Resultado = Resultado + " <Umidade_Tecnologia> " + nTemperatureTech.ToString() + " </Umidade_Tecnologia> ";
			if(ComplementoEvt.Length >= 12)
				dcNivel = SigHex2Int(ComplementoEvt.Substring(8 + iIndexAux, 4));
			else
				dcNivel = -10000.0;
			// As for temperature, a clear validity bit replaces the humidity value with -10000,
			// printed as -1000.
			if(nTemperatureValid == 0) dcNivel = -10000.0;
			Resultado = Resultado + " <Umidade_Valor> " + (dcNivel / 10.0).ToString() + " </Umidade_Valor> ";
			if(ComplementoEvt.Length >= 8)
				nIntervalo = Hex2Int(ComplementoEvt.Substring(0 + iIndexAux, 8));
			else
				nIntervalo = 0;
			Resultado = Resultado + " <Umidade_Intervalo> " + nIntervalo.ToString() + " </Umidade_Intervalo> ";
			if(ComplementoEvt.Length >= 15)
				nAcaoAlarme = (byte)Hex2Int(ComplementoEvt.Substring(14 + iIndexAux, 1));
			else
				nAcaoAlarme = 0;
			Resultado = Resultado + " <Umidade_AcaoAlarme> " + nAcaoAlarme.ToString() + " </Umidade_AcaoAlarme> ";
			if(ComplementoEvt.Length >= 16)
				nCodigo = (byte)Hex2Int(ComplementoEvt.Substring(15 + iIndexAux, 1));
			else
				nCodigo = 0;
			Resultado = Resultado + " <Umidade_Codigo> " + nCodigo.ToString() + " </Umidade_Codigo> ";
			
			return Resultado;
		}
		
		
		/// <summary>
		/// Same layout as Processa_Evt_Temperatura with Umidade_ tags, with two differences: a
		/// short complement gives a value of 0.0 rather than -10000, and the validity bit does not
		/// override the value.
		/// </summary>
		static private string Processa_Evt_Umidade(string ComplementoEvt) {
			byte nTemperatureTech;
			byte nTemperatureCtrl;
			byte nTemperatureValid;
			string Resultado = "";
			
			int nIntervalo;
			byte nAcaoAlarme;
			byte nCodigo;
			double dcNivel;
			int iAux;

			int iIndexAux = 0;
			// As in the other sensor decoders, char 13 is read before any guard, so fewer than
			// fourteen characters throws.
			iAux = Hex2Int(ComplementoEvt.Substring(13 + iIndexAux, 1));
			nTemperatureValid = (byte) iAux;
			nTemperatureValid <<= 7; nTemperatureValid >>= 7;
			Resultado = Resultado + " <Umidade_Validade> " + nTemperatureValid.ToString() + " </Umidade_Validade> ";
			nTemperatureCtrl = (byte) iAux;
			nTemperatureCtrl <<= 6; nTemperatureCtrl >>= 7;
			Resultado = Resultado + " <Umidade_Controle> " + nTemperatureCtrl.ToString() + " </Umidade_Controle> ";
			nTemperatureTech = (byte) iAux;
			nTemperatureTech >>= 2;
			Resultado = Resultado + " <Umidade_Tecnologia> " + nTemperatureTech.ToString() + " </Umidade_Tecnologia> ";
			if(ComplementoEvt.Length >= 12)
				dcNivel = SigHex2Int(ComplementoEvt.Substring(8 + iIndexAux, 4));
			else
				dcNivel = 0.0;
			Resultado = Resultado + " <Umidade_Valor> " + (dcNivel / 10.0).ToString() + " </Umidade_Valor> ";
			if(ComplementoEvt.Length >= 8)
				nIntervalo = Hex2Int(ComplementoEvt.Substring(0 + iIndexAux, 8));
			else
				nIntervalo = 0;
			Resultado = Resultado + " <Umidade_Intervalo> " + nIntervalo.ToString() + " </Umidade_Intervalo> ";
			if(ComplementoEvt.Length >= 15)
				nAcaoAlarme = (byte)Hex2Int(ComplementoEvt.Substring(14 + iIndexAux, 1));
			else
				nAcaoAlarme = 0;
			Resultado = Resultado + " <Umidade_AcaoAlarme> " + nAcaoAlarme.ToString() + " </Umidade_AcaoAlarme> ";
			if(ComplementoEvt.Length >= 16)
				nCodigo = (byte)Hex2Int(ComplementoEvt.Substring(15 + iIndexAux, 1));
			else
				nCodigo = 0;
			Resultado = Resultado + " <Umidade_Codigo> " + nCodigo.ToString() + " </Umidade_Codigo> ";
	
			return Resultado;
		}
		

		/// <summary>
		/// Returns an OrdemEnvioAlvo tag with the target order number followed by a Nome_Alvo tag.
		/// The name comes from the most recent remote-operation row (highest IdSequencia) for this
		/// terminal and order number whose DiagnosticoOpRemota is 0.
		/// </summary>
		static private string Obtem_Nome_Alvo(int IdAlvo, int IdTerminal) {
			string strXML = "<OrdemEnvioAlvo> " + IdAlvo.ToString() + " </OrdemEnvioAlvo> ";
			string sqlCmd= "SELECT TOP 1 Nome_Alvo FROM tCfgAlvoVeic CAV INNER JOIN tOpRemota OP ON CAV.IdSequencia = OP.IdSequencia WHERE OP.DiagnosticoOpRemota = 0 AND CAV.IdTerminal = " + IdTerminal.ToString() + " AND  CAV.NumOrdemRef = " + IdAlvo.ToString() + " ORDER BY CAV.IdSequencia DESC ";
			OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
			try
			{
				// No matching row and a failing read both produce the same "ALVO NR. n NAO
				// IDENTIFICADO" text, so the output can't tell them apart.
				if(conexao.dr.Read()){
					strXML = strXML + "<Nome_Alvo> " + conexao.dr[0].ToString() + " </Nome_Alvo>";
				}else{
					strXML = strXML + "<Nome_Alvo> ALVO NR. " + IdAlvo.ToString() + " NAO IDENTIFICADO  </Nome_Alvo>";
				}
			}
			catch(Exception exc)
			{
				// A read failure is logged and then treated exactly like an absent row.
				WSLog.saveLOG("PedePosicaoAvulsa Erro = " + exc.Message);
				strXML = strXML + "<Nome_Alvo> ALVO NR. " + IdAlvo.ToString() + " NAO IDENTIFICADO  </Nome_Alvo>";
			}
			finally
			{
				// Disposing in finally closes the reader on the found, not-found and error paths
				// alike.
				conexao.Dispose();
			}

			return strXML;
		}
		
		
		/// <summary>
		/// Reads two decimal digits from the complement: char 0 is the treatment and char 1 the
		/// area kind, each mapped to fixed text. Example "23": treatment 2 + 1 = 3 gives "Alarme"
		/// and area 3 gives "Cerca de passagem".
		/// </summary>
		static private string Processa_Evt_Area(string ComplementoEvt) {
			int vliterator = 0;

			int TratamentoProcessado = 0;
			try {
				// A non-digit or an empty complement makes StrToInt or Substring throw; the catch
				// sets 0, which selects "Falha no tratamento". vliterator is always 0 in the log
				// text.
				TratamentoProcessado = StrToInt(ComplementoEvt.Substring(0, 1)) + 1;	// devido ao tratamento em XML onde o inicio é com 1 e não zero
			}
			catch(Exception exc) {
				TratamentoProcessado = 0;
				WSLog.saveLOG("PedePosicaoAvulsa Erro = " + exc.Message + " Erro ao obter complemento (Tratamento) do teleevento logístico nr. " + vliterator.ToString() + " (Entrada de Area). ComplementoEvt = " + ComplementoEvt);
			}

			string resultado = "<Tipo_Tratamento>";
			// Digits 4 to 9 become 5 to 10, which no case matches, so the element is written
			// empty.
			switch(TratamentoProcessado) {
				case 0:
					resultado += "Falha no tratamento";
					break;
				case 1:
					resultado += "Teleevento normal";				
					break;
				case 2:
					resultado += "Alerta";
					break;
				case 3:
					resultado += "Alarme";
					break;
				case 4:
					resultado += "Bloqueio";
					break;
			}
			resultado += "</Tipo_Tratamento>";

			

			int AreaProcessado = 0;
			try {
				// This digit gets no +1, so failure is marked with -1 instead of 0; digits 6 to 9
				// leave the element empty.
				AreaProcessado = StrToInt(ComplementoEvt.Substring(1, 1));
			}
			catch(Exception exc) {
				AreaProcessado = -1; //Falha no processamento
				WSLog.saveLOG("PedePosicaoAvulsa Erro = " + exc.Message + " Erro ao obter complemento (Tipo_Area) do teleevento logístico nr. " + vliterator.ToString() + " (Entrada de Area). ComplementoEvt = " + ComplementoEvt);
			}
			resultado += "<Tipo_Area>";
			switch(AreaProcessado) {
				case -1:
					resultado += "Falha no Tipo Area";
					break;
				case 0:
					resultado += "Cerca de saída restrita";
					break;
				case 1:
					resultado += "Cerca de entrada restrita";
					break;
				case 2:
					resultado += "Cerca de patio";
					break;
				case 3:
					resultado += "Cerca de passagem";
					break;
				case 4:
					resultado += "Rota";
					break;
				case 5:
					resultado += "Alvo";
					break;
			}
			resultado += "</Tipo_Area>";
			return resultado;
		}

		
		
		/// <summary>
		/// Plain value pick, used in the ELP cases to choose substring offsets by complement
		/// length.
		/// </summary>
		static private int iif(bool expressao, int retorna_se_verdadeiro, int retorna_se_falso) {
			int result;
			if(expressao)
				result = retorna_se_verdadeiro;
			else
				result = retorna_se_falso;
			return result;
		}
		
		/// <summary>
		/// Decodes the four machine-telemetry event codes; any other code returns an empty string.
		/// Bit fields are peeled off by masking the low bits and shifting right, so the order of
		/// the appends fixes which bit each tag gets. A short token makes Substring throw, and
		/// ProcessaEvento catches that around each call.
		/// </summary>
		static private string TrataEvtHyundai(int Evento, string ValToken) {
			int iAux;
			int iEficiencia;
			int i;
			string sResult = "";
			if (Evento == Constantes.EVT_ALARMES_EVENTOS_HYUNDAI) {
				//Alarmes
				iAux = Hex2Int(ValToken);
				sResult = sResult + "<AlarmesHyundai> ";
				sResult = sResult + "<NivelBaixoLiqRefr> " + (iAux & 0x1).ToString() + " </NivelBaixoLiqRefr>";
				// Example token "0123" (0x123): bits 0-1 are 1 and bits 2-4 are 0; after five
				// shifts 0x9 remains, giving ModoPotencia 1, and three more shifts give
				// ModoUsuario 1.
				iAux = iAux >> 1;
				sResult = sResult + "<EngineCheck> " + (iAux & 0x1).ToString() + " </EngineCheck>";
				iAux = iAux >> 1;
				sResult = sResult + "<PressaoAltaOleoMotor> " + (iAux & 0x1).ToString() + " </PressaoAltaOleoMotor>";
				iAux = iAux >> 1;
				sResult = sResult + "<OleoHidrTempAlta> " + (iAux & 0x1).ToString() + " </OleoHidrTempAlta>";
				iAux = iAux >> 1;
				sResult = sResult + "<LiqRefrSuperAquec> " + (iAux & 0x1).ToString() + " </LiqRefrSuperAquec>";
				iAux = iAux >> 1;
				sResult = sResult + " </AlarmesHyundai> ";
				//Eventos
				sResult = sResult + "<EventosHyundai> ";
				sResult = sResult + "<ModoPotencia> " + (iAux & 0x3).ToString() + " </ModoPotencia>";
				// The shift of three, not two, skips bit 7, so ModoUsuario comes from bits 8-9 of
				// the original value.
				iAux = iAux >> 3;
				sResult = sResult + "<ModoUsuario> " + (iAux & 0x3).ToString() + " </ModoUsuario>";
				sResult = sResult + " </EventosHyundai> ";

			} else if (Evento == Constantes.EVT_FALHA_MOTOR_HYUNDAI) {
				//Falha Motor FEEC4 - J1939
				iAux = Hex2Int(ValToken.Substring(18, 2));
				sResult = sResult + "<FalhaMotorHyundai> ";
				sResult = sResult + "<Ativo0> " + (iAux & 0x1).ToString() + " </Ativo0>";
				iAux = iAux >> 1;
				int SPN0_2;
				int SPN0_1;
				int SPN0_0;
				int SPN0_;
				int FMI0;
				SPN0_2 = Hex2Int(ValToken.Substring(12, 2));
				SPN0_1 = Hex2Int(ValToken.Substring(14, 2));
				SPN0_0 = Hex2Int(ValToken.Substring(16, 2));
				// Each record's first byte packs three SPN high bits and a 5-bit FMI. Example
				// bytes E1 23 45: 0xE1 >> 5 = 7, so SPN = 0x72345, written "72345"; FMI = 0xE1 &
				// 0x1F = 1, written "01".
				SPN0_ = ((SPN0_2 >> 5) << 16) | (SPN0_1 << 8) | SPN0_0;
				FMI0 = (SPN0_2 & 0x1F);
				sResult = sResult + "<SPN0> " + IntToHex(SPN0_, 5) + " </SPN0>";
				sResult = sResult + "<FMI0> " + IntToHex(FMI0, 2) + " </FMI0>";
				sResult = sResult + "<Ativo1> " + (iAux & 0x1).ToString() + " </Ativo1>";
				iAux = iAux >> 1;
				int SPN1_2;
				int SPN1_1;
				int SPN1_0;
				int SPN1_;
				int FMI1;
				SPN1_2 = Hex2Int(ValToken.Substring(6, 2));
				SPN1_1 = Hex2Int(ValToken.Substring(8, 2));
				SPN1_0 = Hex2Int(ValToken.Substring(10, 2));
				SPN1_ = ((SPN1_2 >> 5) << 16) | (SPN1_1 << 8) | SPN1_0;
				FMI1 = (SPN1_2 & 0x1F);
				sResult = sResult + "<SPN1> " + IntToHex(SPN1_, 5) + " </SPN1>";
				sResult = sResult + "<FMI1> " + IntToHex(FMI1, 2) + " </FMI1>";
				sResult = sResult + "<Ativo2> " + (iAux & 0x1).ToString() + " </Ativo2>";
				int SPN2_2;
				int SPN2_1;
				int SPN2_0;
				int SPN2_;
				int FMI2;
				SPN2_2 = Hex2Int(ValToken.Substring(0, 2));
				SPN2_1 = Hex2Int(ValToken.Substring(2, 2));
				SPN2_0 = Hex2Int(ValToken.Substring(4, 2));
				SPN2_ = ((SPN2_2 >> 5) << 16) | (SPN2_1 << 8) | SPN2_0;
				FMI2 = (SPN2_2 & 0x1F);
				sResult = sResult + "<SPN2> " + IntToHex(SPN2_, 5) + " </SPN2>";
				sResult = sResult + "<FMI2> " + IntToHex(FMI2, 2) + " </FMI2>";
				sResult = sResult + "</FalhaMotorHyundai> ";

			} else if (Evento == Constantes.EVT_FALHA_MAQUINA_HYUNDAI) {
				//Falha Maquina FECC4
				string FalhaMaquinaHyundai;
				FalhaMaquinaHyundai = "";
				// Walks the sixteen hex characters from the end in pairs, so "0102030405060708"
				// becomes "08 07 06 05 04 03 02 01 "; a shorter token throws on the first
				// Substring.
				for(i = 14; i >= 0; i -= 2){
					FalhaMaquinaHyundai = FalhaMaquinaHyundai + ValToken.Substring(i, 2) + " ";
				}
				sResult = sResult + "<FalhaMaquinaHyundai> " + FalhaMaquinaHyundai + "</FalhaMaquinaHyundai>";

			} else if (Evento == Constantes.EVT_INFO_PERIO_HYUNDAI) {
				//Alarmes
				iAux = Hex2Int(ValToken.Substring(28, 4));
				sResult = sResult + "<AlarmesHyundai> ";
				sResult = sResult + "<NivelBaixoLiqRefr> " + (iAux & 0x1).ToString() + " </NivelBaixoLiqRefr>";
				iAux = iAux >> 1;
				sResult = sResult + "<EngineCheck> " + (iAux & 0x1).ToString() + " </EngineCheck>";
				iAux = iAux >> 1;
				sResult = sResult + "<PressaoAltaOleoMotor> " + (iAux & 0x1).ToString() + " </PressaoAltaOleoMotor>";
				iAux = iAux >> 1;
				sResult = sResult + "<OleoHidrTempAlta> " + (iAux & 0x1).ToString() + " </OleoHidrTempAlta>";
				iAux = iAux >> 1;
				sResult = sResult + "<LiqRefrSuperAquec> " + (iAux & 0x1).ToString() + " </LiqRefrSuperAquec>";
				iAux = iAux >> 1;
				sResult = sResult + " </AlarmesHyundai> ";
				//Eventos
				sResult = sResult + "<EventosHyundai> ";
				sResult = sResult + "<ModoPotencia> " + (iAux & 0x3).ToString() + " </ModoPotencia>";
				iAux = iAux >> 3;
				sResult = sResult + "<ModoUsuario> " + (iAux & 0x3).ToString() + " </ModoUsuario>";
				sResult = sResult + " </EventosHyundai> ";
				sResult = sResult + " <InfoPeriodicasHyundai> ";
				// Only chars 28-29 here. Bits 2-5 of that byte are a level scaled by 100/12 and
				// truncated: 6 gives 50 and 12 gives 100. The next shift of four leaves bit 6 for
				// ComunicacaoCLP.
				iAux = Hex2Int(ValToken.Substring(28, 2));
				iAux = iAux >> 2;
				sResult = sResult + "<NivelCombustivel> " + ((int)(((iAux & 0xF) * 100) / 12.0f)).ToString() + " </NivelCombustivel> ";
				iAux = iAux >> 4;
				sResult = sResult + "<ComunicacaoCLP> " + (iAux & 0x1).ToString() + " </ComunicacaoCLP> ";
				iEficiencia = Hex2Int(ValToken.Substring(24, 4));
				// 0xFFFF in chars 24-27 suppresses Eficiencia and the three TempoPotencia and
				// TempoUsuario tags below, while Horimetro and SinalGSM are always written.
				if(iEficiencia != 0xFFFF) {
                   	sResult = sResult + "<Eficiencia> " + iEficiencia.ToString() + " </Eficiencia> ";
                }
				iAux = Hex2Int(ValToken.Substring(20, 4));
				// Chars 20-23 give a value from 0 to 65535.
				sResult = sResult + "<Horimetro> " + (iAux & 0xFFFF).ToString() + " </Horimetro> ";
				iAux = Hex2Int(ValToken.Substring(14, 6));
				if(iEficiencia != 0xFFFF) {
					sResult = sResult + "<TempoPotenciaH> " + (iAux & 0xFFFFFF).ToString() + " </TempoPotenciaH> ";
                }
                // Chars 14-19, 8-13 and 2-7 are three 24-bit counters, each read the same way.
                iAux = Hex2Int(ValToken.Substring(8, 6));
                if(iEficiencia != 0xFFFF) {
					sResult = sResult + "<TempoPotenciaS> " + (iAux & 0xFFFFFF).ToString() + " </TempoPotenciaS> ";
                }
                iAux = Hex2Int(ValToken.Substring(2, 6));
                if(iEficiencia != 0xFFFF) {
					sResult = sResult + "<TempoUsuarioM> " + (iAux & 0xFFFFFF).ToString() + " </TempoUsuarioM> ";
                }
				iAux = Hex2Int(ValToken.Substring(0, 2));
				// The low five bits of chars 0-1 are scaled from 0-31 to a percentage and
				// truncated: 31 gives 100 and 15 gives 48.
				sResult = sResult + "<SinalGSM> " + ((int)(((iAux & 0x1F) * 100) / 31.0f)).ToString() + " </SinalGSM> ";
				sResult = sResult + " </InfoPeriodicasHyundai> ";
			}
			return sResult;
		}
		
		/// <summary>
		/// Returns a copy where each character found in ASC2 becomes the character at the same
		/// index in ASC1 and every other character is kept, e.g. "Ação" becomes "Acao". '&amp;' is
		/// first in ASC2 and maps to 'e'.
		/// </summary>
		static private string NormatizaTexto2(string sText) {
			// substitui acentos e caracteres especiais (inclusive < e >) na entrada do XML
			int i;
			string TEXTO2 = "";
 
			const string ASC2 = "&ÁÀÃÂÄáàãâäÉÈÊËéèêëÍÌÎÏíìîïÓÕÒÔÖóòõôöÚÙÛÜúùûüÇçÑñ¹²³£¢¬§ªº°~^´`¨'<>";
			const string ASC1 = "eAAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUUuuuuCcNn                 --";
			int m;
			for(i = 0; i < sText.Length; i++) {
				m = ASC2.IndexOf(sText[i]);
				if(m >= 0)	TEXTO2 += ASC1[m];
				else	TEXTO2 += sText[i];
			}
			return TEXTO2;
		}
		
		/// <summary>
		/// Same mapping as NormatizaTexto2, except that '&amp;', '&lt;' and '&gt;' pass through
		/// unchanged: the text comes already escaped.
		/// </summary>
		static private string NormatizaTexto(string sText) {
			string TEXTO2 = "";
			int i;
			const string ASC2 = "ÁÀÃÂÄáàãâäÉÈÊËéèêëÍÌÎÏíìîïÓÕÒÔÖóòõôöÚÙÛÜúùûüÇçÑñ¹²³£¢¬§ªº°~^´`¨'";
			const string ASC1 = "AAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUUuuuuCcNn                 ";
			int m;
			for(i = 0; i < sText.Length; i++) {
            	m = ASC2.IndexOf(sText[i]);
            	if(m >= 0)	TEXTO2 += ASC1[m];
            	else	TEXTO2 += sText[i];
            }
			return TEXTO2;
		}

      	static private string FindTokenName(int IdToken) { //TFPrincipal
			return cToken.GetToken2(IdToken);
        }

		/// <summary>
		/// Looks a token up in tToken: with no row the name stays "Token" plus the id, a row with
		/// TipoToken "1" gives its NomeToken, any other TipoToken gives "", and an exception leaves
		/// whichever value was set last.
		/// </summary>
		private static string FindTokenNameBD(int IdToken) { //TFPrincipal
			string NomeToken;
			NomeToken = "Token" + IdToken.ToString();

			string sqlCmd = "select * from tToken where idToken=" + IdToken.ToString();
			OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
			try {
				//Executa comando e retorna valor/registro
				if(conexao.dr.Read())
				{
					//sqlCmd tipoToken 1 eh XML Publico, 0 eh Privado
					if(conexao.dr["TipoToken"].ToString().TrimEnd() == "1")
						NomeToken = conexao.dr["NomeToken"].ToString();
					else
						NomeToken = "";
				}
			}
			catch(Exception exc){
				WSLog.saveLOG2("FindTokenName " + IdToken.ToString() + " Erro = " + exc.Message);
			}
			finally{
				conexao.Dispose();
			}
			return NomeToken;
		}

       	/// <summary>
       	/// Wraps a token value in an element named by FindTokenName. Token 38 text also goes
       	/// through NormatizaTexto, which keeps the escapes ProcessaEvento added.
       	/// </summary>
       	static private string BuildTag(int IdToken, string ValToken) { //TFPrincipal
			string NomeToken = FindTokenName(IdToken);
			if( IdToken == 38 ){
				ValToken = NormatizaTexto(ValToken);
			}
			// An empty name drops the token from the output, leaving only a log line.
			if(NomeToken != "")
				return " <" + NomeToken + "> " + ValToken + " </" + NomeToken + "> ";
			else{
				WSLog.saveLOG2("FindTokenName token " + IdToken.ToString() + " não encontrada");
				return "";
			}
        }
		

		static private string TrataTelemetriaMTO(string ComplementoEvt) {

			//Tipo Infracao
			//	0	Excesso de velocidade - Sinalizada na Rota
			//	1	Excesso de velocidade - Fora da Rota
			//	2	Aceleração Excessiva
			//	3	Partida Brusca
			//	4	Batida

			//Valor máximo medido
			//	Tipo infração 0, 1:	Velocidade em km/h
			//	Tipo infração 2:	Aceleração em cm/s^2
			//	Tipo infração 3, 4:	Não usado

			//Duração da Infração
			//	Tipo infração 0, 1, 2:	Tempo em segundos
			//	Tipo infração 3, 4:	Não usado

			int TipoInfracao = Hex2Int(ComplementoEvt.Substring(5, 1));
			// Char 5 is one hex digit, so types up to 15 parse; types above 4 get a maximum of 0
			// but still read a duration.
			var resultado = "<TipoInfracao> " + TipoInfracao.ToString() + " </TipoInfracao>";

			int ValorMaximoMedido;
			if((TipoInfracao == 0) || (TipoInfracao == 1)) {
				ValorMaximoMedido = Hex2Int(ComplementoEvt.Substring(8, 2));
			} else if(TipoInfracao == 2) {
				// Chars 8-9 are scaled by 100 for acceleration, so "0A" gives 1000.
				ValorMaximoMedido = Hex2Int(ComplementoEvt.Substring(8, 2)) * 100;
			} else {
				ValorMaximoMedido = 0;
			}
			resultado = resultado + "<ValorMaximoMedido> " + ValorMaximoMedido.ToString() + " </ValorMaximoMedido> ";

			int DuracaoInfracao;
			// The duration in chars 12-15 is read for every type except 3 and 4, so those
			// complements need sixteen characters.
			if((TipoInfracao != 3) && (TipoInfracao != 4)) {
				DuracaoInfracao = Hex2Int(ComplementoEvt.Substring(12, 4));
			} else {
				DuracaoInfracao = 0;
			}
			resultado = resultado + "<DuracaoInfracao>" + DuracaoInfracao.ToString() + "</DuracaoInfracao> ";

			return resultado;
		}

      	/// <summary>
      	/// Resolves a predefined-message index into text from tmensagempre_dplus, where each
      	/// message id has an instruction row at sub 0 and text parts numbered from 1. The index
      	/// packs both values: id = index / 8 and part = index % 8. When found, the text goes
      	/// through BuildTag as token 38; otherwise the result is empty.
      	/// </summary>
      	static private string Processa_Evt_MensagemPre(int idMensagem) { //TFPrincipal
        	int MsgSubId;
        	int MsgId;
        	
			bool Encontrou = false;
			string mesg = "";
			string ret = "";
			
			// Example 21: MsgId 2 and MsgSubId 5, and the part read later is sub 6 because the
			// else branch adds one.
			MsgSubId = idMensagem % 8;
            MsgId = Convert.ToInt32(Math.Floor(((double)idMensagem) / 8));

            //como sabe que terá mais 1 mensagem para montar, vai direto instrução primeiro
			if( MsgSubId == 0 ) {
				//em caso de ser instrução
				string sqlCmd = "Select dp.* , (Select count(idMsg) From tmensagempre_dplus Where idMsg=dp.idMsg) As quant "
						+ "From tmensagempre_dplus As dp where idMsg= " + MsgId.ToString()
						+ " Order By dp.idMsg, dp.idMsgSub ";
				// For part 0 this query only counts the rows of the message ("quant" includes the
				// instruction): with more than one row the lookup moves to sub 1, with a single
				// row it stays at sub 0 and returns the instruction alone. A row here already sets
				// Encontrou, so the tag is produced even if the next query finds nothing, with
				// empty text.
				OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
				try {
					//Executa comando e retorna valor/registro
					if(conexao.dr.Read()) {
						Encontrou = true;
						if(int.Parse(conexao.dr["quant"].ToString()) > 1) {
							MsgSubId = MsgSubId + 1;
						}
					}
				}
				catch(Exception exc) {
					WSLog.saveLOG("Processa_Evt_MensagemPre Erro = " + exc.Message);
				}
				finally {
					conexao.Dispose();
				}
			} else {
				//não é primeira instrução, mas pega a mensagem normal
				MsgSubId = MsgSubId + 1;
			}

					// Reads the chosen part; for any part above 0 the instruction row (sub 0) is
					// read in a nested query and put in front, so index 16 with three rows yields
					// the instruction text followed by part 1.
					string sqlCmd2 = "Select dp.* , (Select count(idMsg) From tmensagempre_dplus Where idMsg=dp.idMsg) As quant "
						                   + " From tmensagempre_dplus As dp "
						                   + " where idMsg=" + MsgId.ToString()
						                   + " and idMsgSub=" + MsgSubId.ToString()
						                   + "  Order By dp.idMsg, dp.idMsgSub ";
					OSS conexao2 = new OSS(sqlCmd2, "dbZalnoNo");
					try {
						//Executa comando e retorna valor/registro
						if(conexao2.dr.Read()) {
							Encontrou = true;
							mesg = conexao2.dr["Mensagem"].ToString();
							if((MsgSubId > 0)) {
								//neste caso pegar Instrução e juntar com a parte que foi lida
			
								string sqlCmd = "Select dp.* , (Select count(idMsg) From tmensagempre_dplus Where idMsg=dp.idMsg) As quant "
						                   + " From tmensagempre_dplus As dp "
						                   + " where idMsg=" + MsgId.ToString()
						                   + " and idMsgSub=0"
						                   + "  Order By dp.idMsg, dp.idMsgSub ";
								OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
								try {
									//Executa comando e retorna valor/registro
									if(conexao.dr.Read()) {
										Encontrou = true;
										mesg = conexao.dr["Mensagem"].ToString() + mesg;
									}
								}
								catch(Exception exc) {
									WSLog.saveLOG("Processa_Evt_MensagemPre 3 Erro = " + exc.Message);
								}
								finally {
									conexao.Dispose();
								}
							}
						}
					}
					catch(Exception exc) {
						WSLog.saveLOG("Processa_Evt_MensagemPre 2 Erro = " + exc.Message);
					}
					finally {
						conexao2.Dispose();
					}
			
			// BuildTag(38, ...) sends the text through NormatizaTexto, and the element name comes
			// from token 38's entry in the name table.
			if(Encontrou == true) ret = BuildTag(38, mesg);
			return ret;
        }
		
		/// <summary>
		/// Converts a fixed-position coordinate string to signed decimal degrees: chars 0-2
		/// degrees, 4-5 minutes, 7-8 seconds, char 10 tenths of a second and char 12 the hemisphere
		/// letter. Example "023 32 15 4 S" as latitude: 23 + 32/60 + 15/3600 + 4/36000 ≈ 23.53761,
		/// negated to -23.53761.
		/// </summary>
		static private double CoordPostToFloat(ushort EwrdTipo, string EstrCoordenada)
		{
			double dblRetorno;
			string strComp;

			// Only an empty string short-cuts to 0; a non-empty string shorter than thirteen
			// characters passes the try and throws at the hemisphere Substring below.
			if(EstrCoordenada.Length == 0) return 0.0;
			try {
				dblRetorno = double.Parse(EstrCoordenada.Substring(0, 3)) +
				             double.Parse(EstrCoordenada.Substring(4, 2))/60.0 +
				             double.Parse(EstrCoordenada.Substring(7, 2))/3600.0 +
				             double.Parse(EstrCoordenada.Substring(10, 1))/36000.0 ;
			} catch (Exception Ex) {
				WSLog.saveLOG("CoordPostToFloat Erro = " + Ex.Message + " EstrCoordenada=" + EstrCoordenada);
                dblRetorno = 0.0;
			}
			// This Substring is outside the try, so a parse failure above still returns 0 but a
			// short string throws to the caller.
			strComp = EstrCoordenada.Substring(12, 1);

			// An unexpected hemisphere letter yields 0 rather than an unsigned value, and any
			// EwrdTipo other than 0 or 1 leaves the value positive. Longitude takes "O" or "W" as
			// west and "L" or "E" as east.
			switch (EwrdTipo) {
				case 0:	// latitude
					if (strComp == "S")
						dblRetorno = -1.0 * dblRetorno;
					else if (strComp != "N")
						dblRetorno = 0.0;
					break;
				case 1://Longitude
					if (strComp == "O" || strComp == "W")
						dblRetorno = -1.0 * dblRetorno;
					else if (strComp != "L" && strComp != "E")
						dblRetorno = 0.0;
					break;
			}
			return dblRetorno;
		}

		/// <summary>
		/// Asks the database scalar functions for the reference point nearest the two coordinate
		/// strings and returns its text, or "" when no row comes back or the query fails.
		/// </summary>
		static private string CalculaLocalizacao(string dLat, string dLon)
		{
			string XMLResult = "";

			// Doubling single quotes keeps the coordinate text inside its SQL string literal; a
			// null coordinate becomes "".
			string sqlCmd = 
				"SELECT dbo.Referencia_Proxima(dbo.Grau2Float2('" + (dLat ?? "").Replace("'", "''") + "'), dbo.Grau2Float2('" + (dLon ?? "").Replace("'", "''") + "')) AS PtoRef";
			WSLog.saveLOG("CalculaLocalizacao sqlCmd= " + sqlCmd);
			OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
			try
			{
				if(conexao.dr.Read()) {
					XMLResult = conexao.dr["PtoRef"].ToString();
				}
			}
			catch(Exception exc) {
				WSLog.saveLOG("CalculaLocalizacao Erro = " + exc.Message);
			}
			finally {
				conexao.Dispose();
			}
			return XMLResult;

		}		

		/// <summary>
		/// Writes Cidade and UF tags. Only validity 0 looks up the nearest city and region; any
		/// other validity or a lookup failure leaves both empty, so the two tags are always
		/// present. Both pass through NormatizaTexto2 to drop accents.
		/// </summary>
		static private string BuildTagCidadeRegiao(int iValidade, string sLat, string sLon) {
			string sCidade = "";
			string sRegiao = "";
			string output_str = "";
			// qdo iValidade != 0, deixa Cidade e Região em branco

			if(iValidade == 0) {
				output_str = "";
				try {
					double dlat = CoordPostToFloat(0, sLat);
					double dlon = CoordPostToFloat(1, sLon);
					PointF ponto = new PointF(dlat, dlon, "", "");
					PointF targetCityAndRegion = PointCalculations.CidadeMaisProxima(ponto);
					
					sCidade = targetCityAndRegion.Cidade;
					sRegiao = targetCityAndRegion.Regiao;
				} catch (Exception exc) {
					WSLog.GravaLog(1, "BuildTagCidadeRegiao ERROR - " + exc.Message);
				}
			}

		    output_str = " <Cidade> " + NormatizaTexto2(sCidade) + " </Cidade> ";
			output_str += " <UF> " + NormatizaTexto2(sRegiao) + " </UF> ";
			return output_str;
		}

		/// <summary>
		/// Writes a Localizacao tag describing the position against the nearest reference point:
		/// within 0.03 km it reads "Em &lt;name&gt;", otherwise e.g. "1.25 km a &lt;direction&gt;
		/// de &lt;name&gt;". Validity other than 0, or any exception, gives "Indefinida".
		/// </summary>
		static private string BuildTagLatLon(int iValidade, string sLat, string sLon) {
			const string wrkName = "Localizacao";
			string data_str;
			string output_str;
			if(iValidade == 0) {
				try {
					double dlat = CoordPostToFloat(0, sLat);
					double dlon = CoordPostToFloat(1, sLon);
					PointR ponto = new PointR(dlat, dlon, "");
					double distancia = 0.0;
					PointR referencia = PointCalculations.ReferenciaMaisProxima(ponto, ref distancia);
					// The distance is recomputed with PointCalculations.distance, replacing
					// whatever ReferenciaMaisProxima wrote into distancia.
					distancia = PointCalculations.distance(ponto, referencia);
					if(distancia <= 0.03)
						data_str = "Em " + referencia.Nome;
					else
						data_str = distancia.ToString("0.00") + " km a " + PointCalculations.DeterminaDirecao(ponto, referencia) + " de " + referencia.Nome;
				} catch (Exception exc) {
					WSLog.GravaLog(1, "BuildTagLatLon ERROR - " + exc.Message);
					WSLog.saveLOG("BuildTagLatLon ERROR - " + exc.Message);
					data_str = "Indefinida";
				}
			} else {
				WSLog.saveLOG("(iValidade != 0");
				data_str = "Indefinida";
			}
			output_str = " <" + wrkName + "> " + NormatizaTexto2(data_str) + " </" + wrkName + "> ";
		    return output_str;
		}
		

	    // Método é NecessARIO apenas para macros em octal.
		// O tipo de compilador sera descoberto atraves do Nr de identificacao
		// do modulo e porta
	    static private int obtemTipoCompilador(string ModuloPorta, ref string Modulo_PortaIdentificador)	{
		    // Declara variavel do tipo retorno
			string sqlCmd = "";
		    // Returns 0 when the key doesn't parse or no row matches; no case in
		    // Processa_Evt_Personalizado's switch handles 0, so such a column decodes nothing.
		    int retorno = 0;
			long iModuloPorta;
			
			// Cleared first so a caller looping over columns never keeps the identifier of an
			// earlier column when this lookup fails.
			Modulo_PortaIdentificador = "";
			
			if(!long.TryParse(ModuloPorta, out iModuloPorta)) {
				WSLog.saveLOG("obtemTipoCompilador Modulo_Porta invalido = " + ModuloPorta);
				return retorno;
			}
			
			// The key is Modulo * 65536 + Porta as a decimal number, e.g. module 2, port 5 is
			// 131077. Only the first joined row is read.
			sqlCmd = "SELECT Modulo_Porta = MD.Modulo * 65536 + MD.Porta, MD.Descricao, TipoLogico, "
				   + "MD.TipoCompilador as TipoCompilador, SQL_Processo,Identificador"
				   + " FROM tDef_Modulo_Porta as MD, tDef_Variavel as V"
				   + " WHERE MD.Porta=V.Porta and MD.Modulo = V.Modulo and "
				   + "(MD.Modulo * 65536 + MD.Porta) = " + iModuloPorta.ToString();
			
			WSLog.saveLOG2("obtemTipoCompilador sqlCmd = " + sqlCmd);
			OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
			try
			{
				//Executa comando e retorna valor/registro
				if(conexao.dr.Read()) {
					// TipoCompilador picks the decoder in Processa_Evt_Personalizado and
					// Identificador names the output tag.
					retorno = int.Parse(conexao.dr["TipoCompilador"].ToString());
					Modulo_PortaIdentificador = conexao.dr["Identificador"].ToString(); // 30/11/07
				}
			}
			catch(Exception exc)
			{
				WSLog.saveLOG("obtemTipoCompilador Erro = " + exc.Message);
			}
			finally {
				conexao.Dispose();
			}
		   
			return retorno;
	    }

		
		
		
		
		
		/// <summary>
		/// The ProcessaComplemento* methods below share one contract: each takes a fixed number of
		/// hex characters from the front of the ref string, removes them so the next call starts at
		/// the next field, and returns the decoded value as text. A blank remainder returns "" and
		/// consumes nothing. If Substring fails nothing is removed; if the hex parse fails the
		/// characters are already gone; either way the failure is logged and 0 is returned. This
		/// one takes eight characters and returns Hex2Int's signed reading.
		/// </summary>
		static private string ProcessaComplemento_INTEIRO32(ref string vcomplementoevt) {
			string resultado;
			int Hex = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				Hex = Hex2Int(resultado);
			    }
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplemento_INTEIRO32 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			return Hex.ToString();		
		}
		
		
		/// <summary>
		/// Takes eight characters like the others, adds the constant below, divides by 3600 and
		/// passes the truncated result to DateTime as its tick count; the text form follows the
		/// current culture.
		/// </summary>
		static private string ProcessaComplementoDATA(ref string vcomplementoevt) {
			string resultado;
			int iHex  = 0;
			
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
			
			try { 
				resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				iHex = Hex2Int(resultado);
			    }
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoDATA " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
				
			double fResult;
			fResult = (iHex + 92048400) / 3600.0; // + (horas do fuso horario 6 -> 3.6.2006) e /2
			DateTime hr;
			hr = new DateTime((int)fResult);
			
			return hr.ToString();
		}
		
		
		
		/// <summary>
		/// Treats the eight-digit value as seconds and returns only the hour of day. Example
		/// "00009A4C" is 39500 s, about 10.97 h, so DateTime shows 10:58:20 and the result is "10";
		/// 90000 s is 25 h, one day later at 01:00, so "1".
		/// </summary>
		static private string ProcessaComplementoHORA(ref string vcomplementoevt) {
			string resultado;
			int idateprocess = 0;
			
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
			
			try { 
				resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				idateprocess = Hex2Int(resultado);
			    }
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoHORA " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			double fResulthora = 0;
			fResulthora = idateprocess / 3600.0;
			DateTime hour = new DateTime((System.Int64) (fResulthora * TimeSpan.TicksPerHour));
			return hour.Hour.ToString();
		}
		
		
		
		/// <summary>
		/// Same computation as ProcessaComplementoDATA, kept as the decoder for type 14.
		/// </summary>
		static private string ProcessaComplementoDATAHORA(ref string vcomplementoevt) {
			string resultado;
			int Hex = 0;
			
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
			
			try { 
				
				resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				Hex = Hex2Int(resultado);
				
			    }
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoDATAHORA " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			// exceção onde tem q ser fixo para calcular corretamente a hora: ver em "FuncoesConv.py" no MGDialog
			double fResult;
			fResult = (Hex + 92048400) / 3600.0; // + (horas do fuso horario 6 -> 3.6.2006) e /2
			DateTime hr;
			hr = new DateTime((int)fResult);
			
			return hr.ToString();
		}
		
		
		/// <summary>
		/// Takes eight characters. Hex2Int already reads them as signed, so "FFFFFFFE" gives -2 and
		/// "0000000A" gives 10.
		/// </summary>
		static private string ProcessaComplementoINTEIRO32(ref string vcomplementoevt) {
			
			long Hex = 0;
   			string resultado;
			long final = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				Hex = Hex2Int(resultado);
			    }catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoINTEIRO32 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			if(Hex > 2147483648)
				final = Hex - 4294967296;
			else
				final = Hex;
			
			
			return final.ToString();			
		}
		
	
	
		/// <summary>
		/// Takes eight characters as single-precision bits, e.g. "41200000" gives 10, printed with
		/// the current culture.
		/// </summary>
		static private string ProcessaComplementoREAL32(ref string vcomplementoevt) {
			
			float Hex = 0;

   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string resultado = vcomplementoevt.Substring(0, 8);
				vcomplementoevt = vcomplementoevt.Remove(0, 8);
				Hex = HexToSingle(resultado);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoREAL32 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			return Hex.ToString();			
		}
	
		
		/// <summary>
		/// Takes sixteen characters as double-precision bits, e.g. "4024000000000000" gives 10.
		/// </summary>
		static private string ProcessaComplementoREAL64(ref string vcomplementoevt) {
			
			double Hex = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string resultado = vcomplementoevt.Substring(0, 16);
				vcomplementoevt = vcomplementoevt.Remove(0, 16);
				Hex = HexToDouble(resultado);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoREAL64 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			return Hex.ToString();			
		}
		
		
		
		/// <summary>
		/// Takes four characters as an unsigned 16-bit value from 0 to 65535, e.g. "FFFF" gives
		/// 65535.
		/// </summary>
		static private string ProcessaComplemento_INTEIRO16(ref string vcomplementoevt) {

			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
			
			// A remainder that is exactly "0" after trimming returns "0" and is left in place,
			// without attempting a four-character read.
			if (vcomplementoevt.TrimEnd() == "0")
			   return "0";
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 4);
				vcomplementoevt = vcomplementoevt.Remove(0, 4);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplemento_INTEIRO16 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			return resultado.ToString();			
		}
		
		
		
		
		
		
		
		/// <summary>
		/// Same read as ProcessaComplemento_INTEIRO16, followed by the signed adjustment below.
		/// </summary>
		static private string ProcessaComplementoINTEIRO16(ref string vcomplementoevt) {
			
			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
			
			if (vcomplementoevt.TrimEnd() == "0")
			   return "0";
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 4);
				vcomplementoevt = vcomplementoevt.Remove(0, 4);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoINTEIRO16 " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			// Two's complement for 16 bits. Example: "FFFF" = 65535 becomes -1, and "8000" becomes
			// -32768.
			if(resultado >= 32768)
				resultado = resultado - 65536;
			
			return resultado.ToString();			
		}
		
		
		
		/// <summary>
		/// Takes two characters as an unsigned byte, e.g. "FF" gives 255.
		/// </summary>
		static private string ProcessaComplemento_BYTE(ref string vcomplementoevt) {

			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 2);
				vcomplementoevt = vcomplementoevt.Remove(0, 2);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplemento_BYTE " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			return resultado.ToString();			
		}
		
		
		
		/// <summary>
		/// Two characters, then the signed adjustment below.
		/// </summary>
		static private string ProcessaComplementoBYTE(ref string vcomplementoevt) {
			
			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 2);
				vcomplementoevt = vcomplementoevt.Remove(0, 2);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoBYTE " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			// Two's complement for 8 bits. Example: "FF" = 255 becomes -1, and "80" becomes -128.
			if(resultado >= 128)
				resultado = resultado - 256;
			
			return resultado.ToString();			
		}
		
		
		
		/// <summary>
		/// Returns the character's code number, not the character itself, e.g. "41" gives "65".
		/// </summary>
		static private string ProcessaComplementoCARACTER(ref string vcomplementoevt) {
					
			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 2);
				vcomplementoevt = vcomplementoevt.Remove(0, 2);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoCARACTER " + vcomplementoevt + "  Erro = " + exc.Message);
			}	
			
			return resultado.ToString();			
		}
		
		
		/// <summary>
		/// Returns the raw byte value, e.g. "01" gives "1" and "00" gives "0"; nothing here maps it
		/// to true or false.
		/// </summary>
		static private string ProcessaComplementoLOGICO(ref string vcomplementoevt) {
					
			int resultado = 0;
   
			if(vcomplementoevt.TrimEnd() == "")	{
				return "";
			}
		
			try { 
				
				string TxtHexa = vcomplementoevt.Substring(0, 2);
				vcomplementoevt = vcomplementoevt.Remove(0, 2);
				resultado = Hex2Int(TxtHexa);
			}
			catch(Exception exc) {
				WSLog.saveLOG("ProcessaComplementoLOGICO " + vcomplementoevt + "  Erro = " + exc.Message); }	
			
			return resultado.ToString();			
		}

		/// <summary>
		/// Builds the custom-event part: the tEventoPersonalizado row for this id and system gives
		/// a description and a type, then up to ten fields are cut from the front of ComplementoEvt
		/// in column order and each is written as a tag named by its port identifier. Fields are
		/// positional, so a column whose type decodes nothing (0 or 11) consumes nothing, while
		/// every decoded field moves the start for the next column. Any exception discards the
		/// whole fragment.
		/// </summary>
		static private string Processa_Evt_Personalizado(int IdEventoPersonalizado, int EventoSistema, string ComplementoEvt) {
            string Retorno = "";
            string resultado_evt_personalizado = "";
            string Modulo_PortaIdentificador = "";
			
					WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado inicio");
          string sqlCmd = "SELECT * FROM tEventoPersonalizado WHERE IdEvento = " + IdEventoPersonalizado.ToString() + " AND Sistema = " + EventoSistema.ToString();
					WSLog.saveLOG2("Processa_Evt_Personalizado sqlCmd= " + sqlCmd);
					OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
					try
					{
						//Executa comando e retorna valor/registro
						WSLog.saveLOG2("Processa_Evt_Personalizado ponto 0");
						// With no row the result stays "", so ProcessaEvento appends nothing for
						// this event.
						if(conexao.dr.Read()) {
							resultado_evt_personalizado = " <DescEvtPersonalizado> " + conexao.dr["Descricao"].ToString() + " </DescEvtPersonalizado>";
							resultado_evt_personalizado = resultado_evt_personalizado + " <TipoEvtPersonalizado>   " + conexao.dr["Tipo"].ToString() + " </TipoEvtPersonalizado> ";
							resultado_evt_personalizado += " <Complemento> ";

							WSLog.saveLOG2("Processa_Evt_Personalizado ponto 0 a");
							WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 1");
							// ---------------------------------------------------------------------
							for (int iLit = 1; iLit <= 10; iLit++) {
								Retorno = "";
							
								WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 1 - Modulo" + iLit.ToString() + "_Porta" + iLit.ToString() + " ComplementoEvt=" + ComplementoEvt);
								// Column names run from Modulo1_Porta1 to Modulo10_Porta10.
								// ComplementoEvt goes by ref into each decoder, which is what
								// advances the cursor between columns. Types: 1 signed byte, 2
								// unsigned byte, 3 signed 16-bit, 4 unsigned 16-bit, 5 and 6
								// 32-bit, 7 character code, 8 and 9 reals, 10 logical, 12 hour, 13
								// date, 14 date-time.
								switch(obtemTipoCompilador(conexao.dr["Modulo" + iLit.ToString() + "_Porta" + iLit.ToString()].ToString(), ref Modulo_PortaIdentificador)) {
		
									case 1:	// 1 - Byte
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 2");
									Retorno = ProcessaComplementoBYTE(ref ComplementoEvt);
									break;
		
									case 2:	// 2 - Caracter
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 3");
									Retorno = ProcessaComplemento_BYTE(ref ComplementoEvt);
									break;
		
									case 3: // 3 - Inteiro16
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 4");
									Retorno = ProcessaComplementoINTEIRO16(ref ComplementoEvt);
									break;
		
									case 4: // 4 - Inteiro16s
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 5");
									Retorno = ProcessaComplemento_INTEIRO16(ref ComplementoEvt);
									break;
		
									case 5: // 5 - Inteiro32
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 6");
									Retorno = ProcessaComplementoINTEIRO32(ref ComplementoEvt);
									break;

									case 6: // 6 - Inteiro32s
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 7");
									Retorno = ProcessaComplemento_INTEIRO32(ref ComplementoEvt);
									break;

									case 7:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 8");
									Retorno = ProcessaComplementoCARACTER(ref ComplementoEvt);
									break;

									case 8:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 9");
									Retorno = ProcessaComplementoREAL32(ref ComplementoEvt);
									break;

									case 9:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 10");
									Retorno = ProcessaComplementoREAL64(ref ComplementoEvt);
									break;

									case 10:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 11");
									Retorno = ProcessaComplementoLOGICO(ref ComplementoEvt);
									break;
		
									// Type 11 only logs: it consumes no characters and leaves
									// Retorno "", so its tag, if any, is empty.
									case 11:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 12");
									break;
		
									case 12:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 13");
									Retorno = ProcessaComplementoHORA(ref ComplementoEvt);
									break;
		
									case 13:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 14");
									Retorno = ProcessaComplementoDATA(ref ComplementoEvt);
									break;

									case 14:
									WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 15");
									Retorno = ProcessaComplementoDATAHORA(ref ComplementoEvt);
									break;
		
								}
								WSLog.saveLOG2("TFPrincipal.Processa_Evt_Personalizado ponto 16");
		
								// Verifica se deverah converter o valor do complemento
								if(Modulo_PortaIdentificador != "") {							
									float Temperatura;
							
									// IndexOf is a substring test on the list, so the five full
									// names match, and so does any shorter identifier contained in
									// the list text.
									if("TEMPERATURA1,TEMPERATURA2,TEMPERATURA3,TEMPERATURA4,TEMPERATURA5".IndexOf(Modulo_PortaIdentificador) >= 0){
										try {
									// Temperatures arrive in tenths: "235" becomes 23.5 and "-12"
									// becomes -1.2. A value that doesn't parse, such as "", is
									// kept as it was.
									Temperatura = float.Parse(Retorno) / 10;
									Retorno = Temperatura.ToString();
								  } catch(Exception) {
										}
									}
									// mantem identificadores sem alterac. (exs. MP15,NP15,NAV15,CTEPSL)
									resultado_evt_personalizado = resultado_evt_personalizado + "<" + Modulo_PortaIdentificador + "> " + Retorno + " </" + Modulo_PortaIdentificador + ">";
								}
							}
							resultado_evt_personalizado = resultado_evt_personalizado + " </Complemento> ";
						} //-----------------------------
					}
					catch(Exception exc) {
						// An exception, even after some tags were built, empties the whole
						// fragment.
						WSLog.saveLOG("Processa_Evt_MensagemPre Erro = " + exc.Message);
						resultado_evt_personalizado = "";
					}
					finally {
						conexao.Dispose();
					}
			
            return resultado_evt_personalizado;
		}

		/// <summary>
		/// Cuts Valor into consecutive slices whose widths come from the macro's field rows,
		/// ordered by line then column, and joins them again. Example widths 3 and 5 on
		/// "ABCDEFGHIJ" give "ABC" + "DEFGH" = "ABCDEFGH", the prefix that the fields cover.
		/// </summary>
		static private string AcertaTamanho(string HashMacro, string Valor) {
		WSLog.saveLOG2("TFPrincipal.AcertaTamanho inicio");
		string resultado = "";
		int Posicao = 0;
		// Hex2Long runs while the command text is built, outside the try, so an empty or non-hex
		// hash throws to the caller.
		string sqlCmd = "Select * From tCfgMacro As cm, tCfgMacroCampos As mc Where(cm.Hash = " + Hex2Long(HashMacro).ToString() + ") And(mc.idMacro = cm.idMacro) ORDER BY mc.Lin, mc.Col";
		WSLog.saveLOG2("AcertaTamanho sqlCmd= " + sqlCmd);
		OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
        try
		{
			//Executa comando e retorna valor/registro
			WSLog.saveLOG2("AcertaTamanho ponto 0");
			while(conexao.dr.Read()){
				int Tamanho = int.Parse(conexao.dr["tam"].ToString());
			WSLog.saveLOG2("AcertaTamanho TamAux= " + Tamanho);
				// If Valor is shorter than the widths, Substring throws, the catch logs it and the
				// slices read so far are returned.
				resultado = resultado + Valor.Substring(Posicao, Tamanho);
				Posicao += Tamanho;
		}
	}
        catch(Exception exc)
	   {
		WSLog.saveLOG("AcertaTamanho Erro = " + exc.Message);
	}
        finally
	{
		conexao.Dispose();
	}
			return resultado;
        }
		
		
		/// <summary>
		/// Writes a LocalizacaoVelha tag from the stored location of an earlier event with this
		/// message sequence; validity other than 0 or an empty lookup gives "Indefinida".
		/// </summary>
		static private string BuildTagLoc(int iValidade, int idSeqMsg, int idNS, ref bool Continua, int TempoLocalizacao, ref long NrSeqMR)	{
			const string wrkName = "LocalizacaoVelha";
			string data_str;
			string output_str;
			if(iValidade == 0) {
				data_str = "";
				data_str = CalculaLocalizacao(idSeqMsg, idNS, ref Continua, TempoLocalizacao, ref NrSeqMR);
				
				if(data_str == "")	{
					WSLog.saveLOG("(ValToken == vazio");
					data_str = "Indefinida";
		        }
			} else {
		        WSLog.saveLOG("(iValidade ponto 2 != 0");
		        data_str = "Indefinida";
			}
			output_str = " <" + wrkName + "> " + NormatizaTexto2(data_str) + " </" + wrkName + "> ";
		    return output_str;			
		}
		
		
		
		
		
		/// <summary>
		/// Polls tTeleEvento for the latest row with this terminal and message sequence, up to six
		/// passes (cont 0 to 5). A row older than TempoLocalizacao minutes waits five seconds and
		/// tries again; a fresh row returns its Localizacao and puts its IdSequencia into NrSeqMR.
		/// With no row the next pass starts at once, so the longest wait is about thirty seconds of
		/// sleeping.
		/// </summary>
		static private string CalculaLocalizacao(int idSeqMsg, int idNS, ref bool Continua, int TempoLocalizacao, ref long NrSeqMR)	{
			string XMLResult = "";
			int cont;
			// Reset so that callers see 0 when no usable row is found.
			NrSeqMR = 0;
			WSLog.saveLOG("CalculaLocalizacao Inicio Veiculo= " + idNS.ToString() + " IdSeqMsg= " + idSeqMsg.ToString());

			cont = 0;
			// The loop also repeats when a fresh row's Localizacao is empty, since XMLResult stays
			// ""; NrSeqMR then keeps that row's id.
			while((XMLResult == "") && cont++ <= 5) {
				string sqlCmd = String.Format("SELECT TOP 1 IdSequencia, DATEDIFF(MINUTE, DataHoraRec, getdate()) as tempo, Localizacao AS PtoRef FROM tTeleEvento (nolock) WHERE (IDTerminal={0}) AND (IdSeqMsg={1})  ORDER BY idsequencia DESC", idNS, idSeqMsg);
				OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
				try
				{
					if(conexao.dr.Read()) {
						WSLog.saveLOG("CalculaLocalizacao achou tempo=" + conexao.dr["tempo"].ToString() + " localizacao=" + conexao.dr["PtoRef"].ToString());
						// DATEDIFF counts minute boundaries between DataHoraRec and the database
						// clock; a TempoLocalizacao of -1 makes every row count as too old.
						if(int.Parse(conexao.dr["tempo"].ToString()) > TempoLocalizacao) {
							WSLog.saveLOG("CalculaLocalizacao localizacao muito antiga - esperando consumidor");
							// nas proximas msgs deve chegar localizacao correta, entao esperar para capturá-la
							System.Threading.Thread.Sleep(5000); // espera 5 segundos
						} else {
							XMLResult = conexao.dr["PtoRef"].ToString();
							NrSeqMR = long.Parse(conexao.dr["IdSequencia"].ToString());
						}
					}
				}
				catch(Exception exc) {
					WSLog.saveLOG("CalculaLocalizacao Erro = " + exc.Message);
				}
				finally {
					conexao.Dispose();
				}
			}
			return XMLResult;
		}
		
		
		
		
		
		/// <summary>
		/// Main token walker. Tokens are handled in arrival order and some depend on earlier ones:
		/// the event code must come before the complement it selects, and the complement size
		/// before a solar-status complement. The complement token is decoded by event code instead
		/// of being tagged; all others go through BuildTag. After the loop it adds the custom-event
		/// fragment, the optional location tags and always Latitude2 and Longitude2, so the result
		/// is empty only through the early return for a filtered terminal model.
		/// </summary>
		static private string ProcessaEvento(string Post, ref bool Continua, int TempoLocalizacao, string NumSeq) {
		// CALCULA LOCALIZACAO - informa se LE pacote de posicao ou nao
		
		string resultado = "";		// conteúdo do token
        string process;
        string Resultado2 = "";
        int iHex;
		bool bLocaliza;		    // indica Post de localização (01)
		int EventoSistema;
		int IdTerminal;
		int CodMsg;
		int SequenciaChegada;
		int SequenciaSaida;
		int TipoMensagem;
		int IdMsgConfirmacao;
		bool bEncontrouToken5;
		int IdEventoPersonalizado;
		int TamComplementoEvt;
		string ComplementoEvt;
		int TipoMsgReturn;
		int validade;		// token dentro do teleevento para saber se aguarda localizacao calculada
		int i;
		string ComplementoEvtFinal;
		string Latitude;
		string Longitude;
		
		bLocaliza = false;
		CodMsg = 0;
		IdTerminal = 0;
		SequenciaChegada = 0;
		SequenciaSaida = 0;
		TamComplementoEvt = 0;
		IdEventoPersonalizado = 0;
		EventoSistema = 0;
		TipoMensagem = 0;
		IdMsgConfirmacao = 0;
		bEncontrouToken5 = false;
		ComplementoEvt = "";
		ComplementoEvtFinal = "";

		Continua = true;
        int n = Post.Length - 1;
        Latitude = "";
        Longitude = "";
		validade = 0;
        int p = 0;
		// Each token is '#', a hex id, ',', a field this parser skips, ',', and the value up to
		// the next '#'. Example "#05,2,1A#2E,13,023 32 15 4 S" yields id 0x05 with value "1A",
		// then id 0x2E with the coordinate text. A post that doesn't start with '#' runs no
		// iterations.
		while(p <= n && Post[p] == '#') {
			int m = p + 1;
			for(; p <= n; p++) {
                if(Post[p] == ',') {
                    break;
                }
            }
			int o = p;
			// The id is always hex; the value's base depends on the token: hex for the event code
			// and terminal, decimal for those read with StrToInt.
			iHex = Hex2Int(Post.Substring(m,o - m));
			p++;
			for(; p <= n; p++) {
                if(Post[p] == ',') {
                    break;
                }
            }
			m = p + 1;
			for(; p <= n; p++) {
				if(Post[p] == '#') {
					break;
				}
			}
			o = p;
			process = Post.Substring(m,o - m);
			// These ifs only capture values; apart from the complement token, every token also
			// reaches the else branch below and becomes a tag.
			if (iHex == Constantes.TK_CODMSG)	{
				CodMsg = Hex2Int(process);
				// A custom event switches the complement to deferred handling: it is stored and
				// decoded by Processa_Evt_Personalizado after all tokens, once the custom-event id
				// and system are known.
				if(Hex2Int(process) == Constantes.EVT_PERSONALIZADO) {
					// posição por interrupção de portão
					bLocaliza = true;
				}
			}
			if (iHex == Constantes.TK_EVENTO)	{
				// This token sets the same CodMsg in decimal; whichever of the two code tokens
				// comes last wins.
				CodMsg = StrToInt(process); //TIPO ATUALIZACAO
			}
			if (iHex == Constantes.TK_IDTERMINAL)	{
				IdTerminal = Hex2Int(process);
				string Rastreador = ObtemModeloRastreador(IdTerminal);
				// A model text longer than two characters that starts with "54" stops processing
				// and returns "", dropping everything built so far.
				if(Rastreador.Length > 2 && Rastreador.Substring(0, 2) == "54")
				{
					return "";
				}
			}
			// TamComplementoEvt only gates the solar decoder, and only if this token came earlier
			// in the post.
			if (iHex == Constantes.TK_TAM_COMPLEMENTOEVT)	{
				TamComplementoEvt = StrToInt(process);
			}
			if (iHex == Constantes.TK_ID_EVT_PERSONALIZADO)	{
				IdEventoPersonalizado = StrToInt(process);
			}
			if (iHex == Constantes.TK_EVT_SISTEMA)	{
				EventoSistema = StrToInt(process);
			}
            // Token 0x01 is read into SequenciaChegada, which some complement cases below
            // overwrite with their own values.
            if(iHex == 0x01)	{
				SequenciaChegada = StrToInt(process); //SEQUENCIA CHEGADA
            }
			if ((iHex == Constantes.TK_COMPLEMENTOEVT) && (bLocaliza != false))	{
            	ComplementoEvt = process;
            }	
			else if (iHex == Constantes.TK_COMPLEMENTOEVT)	{
				// CodMsg holds whatever earlier tokens set, 0 if none did, and a code with no case
				// here drops the complement.
				switch(CodMsg) { //Evento
					case Constantes.EVT_CHEGADA:
					case Constantes.EVT_SAIDA:
					case Constantes.EVT_ABERTURA_BAU:
					case Constantes.EVT_FECHAMENTO_BAU:
					case Constantes.EVT_ENGATE_CARRETA:
					case Constantes.EVT_DESENGATE_CARRETA:
						// For these six events the whole complement is the reference number,
						// parsed as up to sixteen hex digits.
						resultado = resultado + "<Referencia>" + Hex2Long(process).ToString() + "</Referencia>";
						break;
					case Constantes.EVT_SOLAR_POSAUTOMATICA:
					case Constantes.EVT_SOLAR_POSAVULSA:
					case Constantes.EVT_SOLAR_BATCRITICA:
					case Constantes.EVT_SOLAR_BATBAIXA:
					case Constantes.EVT_SOLAR_BATNORMAL:
					case Constantes.EVT_SOLAR_STATUS_BATBAIXA:
					case Constantes.EVT_SOLAR_STATUS_BATNORMAL:
						// With no size token before it, the solar complement produces nothing.
						if(TamComplementoEvt > 0)
							resultado = resultado + Processa_Evt_StsSolar(CodMsg, process);
						break;
					case Constantes.EVT_TEMPERATURA:
						resultado = resultado + Processa_Evt_Temperatura(process);
						break;
					case Constantes.EVT_ENTROU_AREA_ALVO:
					case Constantes.EVT_SAIU_AREA_ALVO:
					case Constantes.EVT_CMD_CHEGADA_ALVO:
					case Constantes.EVT_CMD_SAIDA_ALVO:
						// Chars 0-7 are the target order number in hex; a shorter complement
						// throws, is logged, and the name lookup runs with 0.
						try	{	// as vezes chega q o tamanho do alvo eh menor q 8 chars
							SequenciaChegada = Hex2Int(process.Substring(0, 8));
						}
						catch(Exception exc) {
							SequenciaChegada = 0;
							WSLog.saveLOG("Erro  " + exc.Message + " ao processar o complemento do teleevento logístico " + CodMsg.ToString() + ". ComplementoEvt = " + process +  "; IdTerminal = " + IdTerminal.ToString());
						}
						resultado = resultado + Obtem_Nome_Alvo(SequenciaChegada, IdTerminal);
						break;
					case Constantes.EVT_INICIO_ATENDIMENTO:
					case Constantes.EVT_FIM_ATENDIMENTO:
						try	{
							// Chars 2-7 are the target and chars 0-1 the operation result, parsed
							// separately so one failing field doesn't lose the other.
							SequenciaChegada = Hex2Int(process.Substring(2, 6));
						}
						catch(Exception exc) {
							SequenciaChegada = 0;
							WSLog.saveLOG("Erro  " + exc.Message + " ao obter IdAlvo do complemento do teleevento logístico nr.  " + CodMsg.ToString() + ". ComplementoEvt = " + process +  "; IdTerminal = " + IdTerminal.ToString());
						}
						try	{
							SequenciaSaida = Hex2Int(process.Substring(0, 2));
						}
						catch (Exception exc) {
							SequenciaSaida = 0;
							WSLog.saveLOG("Erro  " + exc.Message + " ao obter Resultado_Operacao do complemento do teleevento logístico nr. " + CodMsg.ToString() + ". ComplementoEvt = " + process +  "; IdTerminal = " + IdTerminal.ToString());
						}
						resultado = resultado + Obtem_Nome_Alvo(SequenciaChegada, IdTerminal);
						resultado = resultado + " <Resultado_Operacao> " + SequenciaSaida.ToString() + " </Resultado_Operacao>";
						break;
					case Constantes.EVT_ENTRADA_AREA:
					case Constantes.EVT_SAIDA_AREA:
						resultado = resultado + Processa_Evt_Area(process);
						break;
					case Constantes.EVT_ELP_CHEGADA:
					case Constantes.EVT_ELP_SAIDA:
						try {
							// An eight-character complement reads its status byte at char 6, a
							// longer one at char 14. Example byte "85": bit 7 is 1, so TipoMsg is
							// written as 0 (the bit inverted), and the low seven bits give
							// SequenciaChegada 5. For exit events the byte before it, at char 4 or
							// 12, gives SequenciaSaida.
							TipoMsgReturn = Hex2Int(process.Substring(iif(process.TrimEnd().Length == 8, 6, 14), 2)) & 0x80;	// 128
							TipoMsgReturn >>= 7;
							SequenciaChegada = Hex2Int(process.Substring(iif(process.TrimEnd().Length == 8, 6, 14), 2)) & 0x7F;	// 127
							if(TipoMsgReturn == 0)	{
								resultado = resultado + " <TipoMsg> 1 </TipoMsg>";
							} else if(TipoMsgReturn == 1) {
								resultado = resultado + " <TipoMsg> 0 </TipoMsg>";
							} else {
								resultado = resultado + " <TipoMsg> -1 </TipoMsg>";
							}
							resultado = resultado + " <SequenciaChegada> " + SequenciaChegada.ToString() + " </SequenciaChegada>";

							if(CodMsg == Constantes.EVT_ELP_SAIDA) {
								i = Hex2Int(process.Substring(iif(process.TrimEnd().Length == 8, 4, 12), 2));
								SequenciaSaida = i;
								resultado = resultado + " <SequenciaSaida> " + SequenciaSaida.ToString() + " </SequenciaSaida>";
							}
						}
						catch(Exception exc) {
							WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico " + CodMsg.ToString() + ". ComplementoEvt = " + process +  "; IdTerminal = " + IdTerminal.ToString());
						}
						break;
					case Constantes.EVT_MENSAGEM_RECEPCAO_OK:
            			try {
            			    // The last byte is the message type and the byte before it the
            			    // confirmation id. Example "...0A03": TipoMensagem 3 and
            			    // IdMsgConfirmacao 10. Complements under four characters throw and are
            			    // logged.
            			    TipoMensagem = Hex2Int(process.Substring(process.Length - 2).Substring(0,2));
            				IdMsgConfirmacao = Hex2Int(process.Substring(process.Length - 4).Substring(0,2));
            				resultado = resultado + " <TipoMensagem> " + TipoMensagem.ToString() + " </TipoMensagem>";
            				resultado = resultado + " <IdMsgConfirmacao> " + IdMsgConfirmacao.ToString() + " </IdMsgConfirmacao>";
            				WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento[RECEPCAO_OK=169] para IdTerminal ["+IdTerminal.ToString()+"] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
            			}
            			catch (Exception exc) {
							WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento[RECEPCAO_OK=169] para IdTerminal = " + IdTerminal.ToString());
						}
            			break;
					case Constantes.EVT_TIMEOUT_RECEPCAO:
            			try {
            			    TipoMensagem = Hex2Int(process.Substring(process.Length - 2).Substring(0,2));
            				IdMsgConfirmacao = Hex2Int(process.Substring(process.Length - 4).Substring(0,2));
            				resultado = resultado + " <TipoMensagem> " + TipoMensagem.ToString() + " </TipoMensagem>";
            				resultado = resultado + " <IdMsgConfirmacao> " + IdMsgConfirmacao.ToString() + " </IdMsgConfirmacao>";
            				WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento[RECEPCAO_OK=178] para IdTerminal ["+IdTerminal.ToString()+"] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
            			}
            			catch (Exception exc) {
							WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento[TIMEOUT_RECEPCAO=178] para IdTerminal= " + IdTerminal.ToString());
						}
            			break;
					case Constantes.EVT_FALHA_PROCESSAMENTO:
            			try {
            		        TipoMensagem = Hex2Int(process.Substring(process.Length - 2).Substring(0,2));
            				IdMsgConfirmacao = Hex2Int(process.Substring(process.Length - 4).Substring(0,2));
            				resultado = resultado + " <TipoMensagem> " + TipoMensagem.ToString() + " </TipoMensagem>";
            				resultado = resultado + " <IdMsgConfirmacao> " + IdMsgConfirmacao.ToString() + " </IdMsgConfirmacao>";
            				WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento[FALHA_PROCESSAMENTO=179] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
            			}
            			catch (Exception exc) {
							WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento[FALHA_PROCESSAMENTO=179] para IdTerminal= " + IdTerminal.ToString());
						}
						break;
					case Constantes.EVT_UMIDADE:
						resultado = resultado + Processa_Evt_Umidade(process);
						break;
					case Constantes.EVT_TEMPERATURAUMIDADE:
						resultado = resultado + Processa_Evt_TemperaturaUmidade(process);
						break;
					case Constantes.EVT_ALARMES_EVENTOS_HYUNDAI:
						{
							try {
								WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento Telemetria Hyundai [CODIGO=" + CodMsg.ToString() + "] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
								// Each telemetry case has its own try, so a short token is logged
								// and the event keeps its other tags.
								resultado = resultado + TrataEvtHyundai(CodMsg, process);
							}
							catch (Exception exc) {
								WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento Telemetria Hyundai para IdTerminal= " + IdTerminal.ToString());
							}
							break;
						}
					case Constantes.EVT_FALHA_MOTOR_HYUNDAI:
						{
							try {
								WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento Telemetria Hyundai [CODIGO=" + CodMsg.ToString() + "] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
								resultado = resultado + TrataEvtHyundai(CodMsg, process);
							}
							catch (Exception exc) {
								WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento Telemetria Hyundai para IdTerminal= " + IdTerminal.ToString());
							}
							break;
						}
					case Constantes.EVT_FALHA_MAQUINA_HYUNDAI:
						{
							try {
								WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento Telemetria Hyundai [CODIGO=" + CodMsg.ToString() + "] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
								resultado = resultado + TrataEvtHyundai(CodMsg, process);
							}
							catch (Exception exc) {
								WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento Telemetria Hyundai para IdTerminal= " + IdTerminal.ToString());
							}
							break;
						}
					case Constantes.EVT_INFO_PERIO_HYUNDAI:
						{
							try {
								WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento Telemetria Hyundai [CODIGO=" + CodMsg.ToString() + "] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
								resultado = resultado + TrataEvtHyundai(CodMsg, process);
							}
							catch (Exception exc) {
								WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento Telemetria Hyundai para IdTerminal= " + IdTerminal.ToString());
							}
							break;
						}
					case Constantes.EVT_TELEMETRIA_MTO:
						{
							try {
								WSLog.saveLOG("TFPrincipal.Post2XML Recebido TeleEvento Logistico[0x95] Evento Telemetria MTO Killer [CODIGO=" + CodMsg.ToString() + "] para IdTerminal [" + IdTerminal.ToString() + "] TipoMensagem[" + TipoMensagem.ToString() + "] IdMsgConfirmacao[" + IdMsgConfirmacao.ToString() + "]");
								resultado = resultado + TrataTelemetriaMTO(process);
							}
							catch(Exception exc) {
								WSLog.saveLOG("Erro  " + exc.Message + " Erro ao processar o complemento do teleevento logístico Evento Telemetria Hyundai [CODIGO=" + CodMsg.ToString() + "] IdTerminal= " + IdTerminal.ToString());
							}
							break;
						}
				}
            } else {
				// LE NORMALMENTE idtoken != 3A
                // nr 221083
				if (iHex == 0xD5)	{
					// 2. Mensagens pre-definidas
					resultado = resultado + Processa_Evt_MensagemPre(StrToInt(process));
				}
				// StrToInt throws on a non-decimal value for tokens 0x04 and 0xD5, and nothing in
				// this method catches it.
				if ((iHex == 0x04) && (StrToInt(process) == 1))	{
					// posicao normal
					bEncontrouToken5 = true;
				}
				// Latitude, longitude and validity are kept for the tags after the loop and are
				// also tagged normally through BuildTag.
				if (iHex == 0x2E)	{
					// get(46) -> latitude_
					Latitude = process;
				}
				if (iHex == 0x2F)	{
					// get(47) -> longitude_
					Longitude = process;
				}
				if (iHex == 0x30)	{
					// get(48) -> validade_
					validade = StrToInt(process);
				}
				if (iHex == 0x26)	{
					// a. Dados nao tratados ou para tratar [telefone]
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
					// The order of these steps matters. '&' is escaped before '<' so the produced
					// "&lt;" is not escaped again. '^' becomes a space before character 182
					// becomes '^', so the carets made from 182 survive.
					process = process.Replace(Convert.ToChar(1).ToString(),"#");
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
					process = process.Replace("&","&amp;");
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
					process = process.Replace("<","&lt;");
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
					process = process.Replace("^"," ");
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
					process = process.Replace(Convert.ToChar(182).ToString(),"^");
					WSLog.saveLOG2("IdToken == 38 ValToken=" + process);
				}
				if ((CodMsg == Constantes.EVT_STATUS_ENVIO_TELECOMANDO) && (iHex == 0xDF))	{
				    // Evento 129
				    // sruido na msg 38 (telecomando in vitro) - nao tratado por processa_evt_telecom
				    WSLog.saveLOG2("(Evento == 129) && (IdToken == 223)");
				    process = " ";
                }
				// Token 0xDE is always tagged with "0", whatever value arrived.
				if (iHex == 0xDE)	{
				    // Evento 65 e 97
					process = "0";
				}
				// For event 162 the value of token 203 is kept as a macro hash, and token 38 is
				// then cut to the macro's field widths; token 203 must arrive before token 38, or
				// AcertaTamanho gets "" and Hex2Long throws. Token 38 has already been escaped
				// above when it is cut.
				if(CodMsg == 162)	{ // SRI
					if(iHex == 203)	{
						ComplementoEvtFinal = process;
					}
					if(iHex == 38)	{
						process = AcertaTamanho(ComplementoEvtFinal, process);
					}
				}
								     // MAKE Tokens SAVED IN MEMORY BY FUNCTION "MAKE_TOKENS" GOT FROM MOMS SQLTABLE
				resultado = resultado + BuildTag(iHex, process);
            } // IF IdToken <> 003A
		}   // END OF TOKENIZE - fim do laco que le token do pacote recebido
		
		// Deferred custom-event decoding, using the id, system and complement gathered from any
		// position in the post.
		if(bLocaliza == true) {
			resultado = resultado + Processa_Evt_Personalizado(IdEventoPersonalizado, EventoSistema, ComplementoEvt);
		}
		
		// Both location-derived tags need a 0x04 token with value 1 and the matching static flag
		// set to "S".
		if(bEncontrouToken5 && VerificaLocalizacao == "S") {	
			Resultado2 = BuildTagLatLon(validade, Latitude, Longitude);
			resultado = resultado + Resultado2;
		}
		// These two tags are added to every event, with 0 when no coordinate arrived; this call is
		// outside any try, so non-empty coordinate text shorter than thirteen characters throws.
		double dlat = CoordPostToFloat(0, Latitude);
		double dlon = CoordPostToFloat(1, Longitude);
		
		resultado = resultado + " <Latitude2> " + dlat.ToString() + " </Latitude2 > ";
		resultado = resultado + " <Longitude2> " + dlon.ToString() + " </Longitude2 > ";
		if(bEncontrouToken5 && ObtemCidadeRegiao == "S") {			// insere Tags TextoCidade e TextoRegiao
			resultado = resultado + BuildTagCidadeRegiao(validade, Latitude, Longitude);
		}
		return resultado;
		}
		
		
		/// <summary>
		/// Função PackXMLTeleEvento - monta o XML do TeleEvento a partir do post recebido
		/// 
		/// </summary>
		/// <returns>string</returns>
        public static string PackXMLTeleEvento(string Evento, string NumSeq, ref bool Continua, int TempoLocalizacao) {
		// monta post XML de Telelevento
			WSLog.saveLOG2("PackXMLTeleEvento NumSeq=" + NumSeq + "Evento=" + Evento);
			
			// Wraps the token fragment in TeleEvento with the sequence number in front. The whole
			// string is dropped when ProcessaEvento returns "", which happens only on its early
			// return for a filtered terminal model.
			string aux = "";		//montagem final do post para o aplicativo desktop
			aux = aux + " <TeleEvento> ";
			aux = aux + "<NumeroSequencia>" + NumSeq + "</NumeroSequencia>";
			string ProcessaEventoResult = ProcessaEvento(Evento, ref Continua, TempoLocalizacao, NumSeq);
			aux = aux + ProcessaEventoResult;
			aux = aux + " </TeleEvento>";
			if(ProcessaEventoResult == "") 
				return "";
		
			return aux;
		}
		
        // 221255
        static private string GetToken(string Post, string IdToken) {
            // resposavel de formatar os tokens vindos do Evento
            // RETURN -> vazio caso nao exista
            int IdTokenPos;
            // Returns the value of the first token whose text after '#' starts with IdToken, or ""
            // when there is none or its value is empty. Example GetToken("#05,2,1A#A4,1,3", "A4")
            // gives "3".
            string ValToken = "";
            string pTempValToken;
            
            // obita posicao do IdToken no Post
            IdTokenPos = Post.IndexOf('#' + IdToken);
            if(IdTokenPos < 0) {
                return ValToken;
            }
            
            // Skips the '#'. The id read below replaces the local IdToken without being compared,
            // so the first '#' followed by the requested text is the match, even when the full id
            // is longer.
            IdTokenPos++;
            
            // isola IdToken
            pTempValToken = "";
            // The post must continue past the id and the skipped field; only the value scan below
            // also stops at the end of the string.
            for(; Post[IdTokenPos] != ',' && Post[IdTokenPos] != '#'; IdTokenPos++) {
                pTempValToken = pTempValToken + Post[IdTokenPos];
            }
            IdToken = pTempValToken;
			
            IdTokenPos++;
            
            // obita valor do ValToken
            for(; Post[IdTokenPos] != ',' && Post[IdTokenPos] != '#'; IdTokenPos++) {
            
            }
            
            // move posicao p/ o inicio do token de ValToken
            IdTokenPos++;
            
            // isola valor do ValToken e grava valor no IdToken/ValToken q sera enviado
            pTempValToken = "";
            for(; IdTokenPos < Post.Length && (Post[IdTokenPos] != ',' && Post[IdTokenPos] != '#'); IdTokenPos++) {
            	pTempValToken = pTempValToken + Post[IdTokenPos];
            }
            
            // obita valor do ValToken
            if(pTempValToken == "") return ValToken;
            
            ValToken = pTempValToken;
            return ValToken;
		}
		
		private static string Processa_StatusEnvio_Telecomando(string strpost) {
			int IdTransOperacao;
			int StatusEnvio = 0;
			int CallProgress = 255;		// 255 sem localizaçao
			int IdTerminal; //IdTerminal; CodMsg
			int Operadora = 255;
			int CodMsg = 0;
			string terminalid = "";
			int IdSequencia = 0;
			int IdStatus = 0;
			string IP = "0.0.0.0";
			int Port = 0;   // impede avanços desnecessarios p/ nao prejudicar processamento
			string auxm;

			string resultado = "";
			bool Continua = true;

			// stauts do envio
			IdTransOperacao = 0;
			IdStatus = 0;
			IdTerminal = 0;
			Port = 0;
			CodMsg = 0;

			// These values are decimal; a non-numeric value makes int.Parse throw out of this
			// method.
			auxm = GetToken(strpost, Constantes.TK_IdStatus);	// IdStatus
			if(auxm != "") {
				IdStatus = int.Parse(auxm);
			}

			auxm = GetToken(strpost, Constantes.TK_StsEnvio);	// StatusEnvio
			if(auxm != "") {
				StatusEnvio = int.Parse(auxm);
			}
			
			auxm = GetToken(strpost, "A4");	//CallProgress
			if(auxm != "") {
				CallProgress = int.Parse(auxm);
			}
			
			auxm = GetToken(strpost, Constantes.TK_IP);	// IP
			if(auxm != "") {
				if(auxm.TrimEnd() == "") {
					IP = "0.0.0.0";
				} else {
					IP = auxm;
				}
			}
			
			auxm = GetToken(strpost, Constantes.TK_Port);	// Port
			if(auxm != "") {
				Port = int.Parse(auxm);
			}

			auxm = GetToken(strpost, Constantes.TK_EVT_OPERADORA);	// Operadora
			if(auxm != "") {
				if(auxm.TrimEnd() == "") {
					Operadora = 255;
				} else {
					Operadora = int.Parse(auxm);
				}
			}

			// IdTransOperacao is -1 when the command has no operation item. Only that case
			// rebuilds the event here.
			if(ObtemCmdViaStatus(ref IdTerminal, ref IdSequencia, ref CodMsg, ref terminalid, ref IdTransOperacao, ref IdStatus)) {
				string sqlCmd = "";
				sqlCmd = sqlCmd + "update tTelecomando set StatusEnvio  = " + StatusEnvio.ToString() + ", ";
				sqlCmd = sqlCmd +"                        DataHoraRec  = GETDATE(), ";
				sqlCmd = sqlCmd +"                        IP = '" + IP.Replace("'", "''") + "', ";
				sqlCmd = sqlCmd +"                        Port = " + Port.ToString() + ", ";
				sqlCmd = sqlCmd +"                        Operadora = " + Operadora.ToString() + ", ";
				sqlCmd = sqlCmd +"                        CallProgress = " + CallProgress.ToString() + " ";
				// Only rows still at StatusEnvio 16 or 200 are updated; rows at any other status
				// are left as they are.
				sqlCmd = sqlCmd +"where IdSeqMsg = " + IdStatus.ToString() + " and (StatusEnvio = 16 or StatusEnvio = 200)";
				OSS.ExecClose(sqlCmd, "dbZalnoNo");
				
				
				if(IdTransOperacao == -1) {
					resultado = " <TeleEvento> ";
					// The rebuilt event uses -1 and "0" as location time and sequence; when an
					// operation item exists the result stays "".
					resultado = resultado + ProcessaEvento(strpost, ref Continua, -1, "0");
					resultado = resultado + " </TeleEvento>";
				}
				else {
					//esperar msg 47 p/ att macro
				}
				
			}

			return resultado;

		}

		/// <summary>
		/// Reads the latest command (highest IdSequencia) for this IdStatus into the ref arguments
		/// and returns true; returns false when no row matches or the read fails. IdStatus itself
		/// is only read.
		/// </summary>
		static private bool ObtemCmdViaStatus(ref int IdTerminal, ref int IdSequencia, ref int CodMsg, ref string TerminalID, ref int IdTransOperacao, ref int IdStatus) {
			
			bool Retorno = false;
			string sqlCmd = "";
			sqlCmd = sqlCmd + "select TOP 1 TC.IdSequencia, TC.IdTerminal, TC.CodMsg, TerminalID = isnull(VD.TerminalID,0),";
			// IsNull turns an absent operation-item join into -1, which int.Parse then reads like
			// any other number.
			sqlCmd = sqlCmd + "       IdTransOperacao = IsNull(TIO.IdTransOperacao, -1)";
			sqlCmd = sqlCmd +   " from tTeleComando TC left join tTransItensOperacao TIO on TC.IdSequencia = TIO.IdSequencia";
			sqlCmd = sqlCmd + " left join tVeicDPlus VD on TC.IdTerminal = VD.IdTerminal";
			sqlCmd = sqlCmd +   " where TC.IdSeqMsg = " + IdStatus.ToString() + " ";
			sqlCmd = sqlCmd + " order by TC.IdSequencia DESC";
			OSS conexao = new OSS(sqlCmd, "dbZalnoNo");
			try
			{
				//Executa comando e retorna valor/registro
				if(conexao.dr.Read()) {
					IdTerminal = int.Parse(conexao.dr["IdTerminal"].ToString());
					IdSequencia = int.Parse(conexao.dr["IdSequencia"].ToString());
					CodMsg = int.Parse(conexao.dr["CodMsg"].ToString());
					TerminalID = conexao.dr["TerminalID"].ToString();
					IdTransOperacao = int.Parse(conexao.dr["IdTransOperacao"].ToString());
					Retorno = true;
				}
			}
			catch(Exception exc)
			{
				WSLog.saveLOG("ObtemCmdViaStatus Erro = " + exc.Message);
			}
			finally {
				conexao.Dispose();
			}
			return Retorno;
		}

		/// <summary>
		/// Counts a delivery attempt: sets CallProgress and adds one to Tentativas for the command
		/// with this IdStatus while it is at StatusEnvio 16. Absent tokens leave both values at 0,
		/// so the update then targets IdSeqMsg 0.
		/// </summary>
		static public void Processa_CallProgress_Telecomando(string strPost) {
		// mudar p macro
			int IdStatus = 0;
			int CallProgress = 0;
			
			string auxm = GetToken(strPost, Constantes.TK_IdStatus);	// IdStatus
			if(auxm != "") {
				IdStatus = int.Parse(auxm);
			}

			auxm = GetToken(strPost, "A4");	//CallProgress
			if(auxm != "") {
				CallProgress = int.Parse(auxm);
			}
			string sqlCmd;
			sqlCmd = "update tTelecomando set CallProgress = " + CallProgress.ToString() + ", Tentativas = isnull(Tentativas, 0) + 1 where IdSeqMsg = " + IdStatus.ToString() + " and StatusEnvio = 16";
			OSS.ExecClose(sqlCmd, "dbZalnoNo");

		}
		
		/// <summary>
		/// Returns the terminal's model text from tveiculo, or "" when there is no row or the query
		/// fails.
		/// </summary>
		static public string ObtemModeloRastreador(int IdTerminal)		{
			string retorno = "";
			OSS conexao = null;
			string sqlCmd = "";
			try
			{
				sqlCmd = "SELECT rastreador FROM tveiculo (nolock) WHERE (idterminal = " + IdTerminal.ToString() + ")";
				conexao = new OSS(sqlCmd, "dbZalnoNo");
				if(conexao.dr.Read())
				{
					retorno = conexao.dr["Rastreador"].ToString();
				}
			}
			catch(Exception exc)
			{
				WSLog.saveLOG(String.Format("ObtemModeloRastreador Query=[{0}] Exception=[{1}] ", sqlCmd, exc.Message));
			}
			finally
			{
				if(conexao != null)
					conexao.Dispose();
			}
			return retorno;
		}
		
		/// <summary>
		/// Control-path entry: reads the event code (token "05", hex) and the terminal, returns ""
		/// for the filtered model, applies the command status or call-progress update when the code
		/// calls for it, then runs the full ProcessaEvento on the same post.
		/// </summary>
		static public string ProcessaEventoCtrl(string strPost, ref bool Continua, int TempoLocalizacao, string NumSeq, int GeraCallProgress) {
		// CALCULA LOCALIZACAO - informa se LE pacote de posicao ou nao
		
		
		
		int iHex;
		string resultado3 = "";

		string aux;
		// The token id is passed as text, so "05" is matched against the id exactly as the post
		// spells it.
		aux = GetToken(strPost, "05");	// CodMsg
		if(aux != "") {
			iHex = Hex2Int(aux);
		} else {
			iHex = 0;
		}

		// verifica se é rastreador MTO7000 - nao trata post de span
		int IdTerminal = 0;
		aux = GetToken(strPost, Constantes.TK_IdTerminal);	// IdTerminal
		if(aux != "") {
			IdTerminal = Hex2Int(aux);
			string Rastreador = ObtemModeloRastreador(IdTerminal);
			// Same model filter as in ProcessaEvento, applied here before any table update.
			if(Rastreador.Length > 2 && Rastreador.Substring(0, 2) == "54")
			{
				return "";
			}
		}

		
		resultado3 = "";
		// The status update runs before the conversion, so the tTelecomando row changes even if
		// the conversion later throws.
		if(iHex == Constantes.EVT_STATUS_ENVIO_TELECOMANDO) {
			// atualiza tabela tTelecomando
			Processa_StatusEnvio_Telecomando(strPost);
			TempoLocalizacao = -1;  // evita chamar
		}
		// Call progress gets its table update only when GeraCallProgress is 1; otherwise the event
		// is only converted.
		if(GeraCallProgress == 1 && iHex == Constantes.EVT_CALL_PROGRESS) {		//Com Call Progress efetua tratamento especial
			// atualiza tabela tTelecomando
			Processa_CallProgress_Telecomando(strPost);
			TempoLocalizacao = -1;  // evita chamar
		}
		resultado3 = resultado3 + ProcessaEvento(strPost, ref Continua, TempoLocalizacao, NumSeq);

		return resultado3;
		}
		
		
		/// <summary>
		/// Wraps the control-path result in TeleEvento with NumeroSequenciaCtrl. qtdEventosErro
		/// counts the rejected and failed posts for the caller.
		/// </summary>
		static public string PackXMLTeleEventoCtrl(string Evento, string NumSeq, ref bool Continua, int TempoLocalizacao, ref int qtdEventosErro, int GeraCallProgress)
		{
			// monta post XML de Telelevento p/ prepará-lo p/ salvar no BD
				string aux = "";
				WSLog.saveLOG2("PackXMLTeleEventoCtrl NumSeq=" + NumSeq + "Evento=" + Evento);
				string resultado1 = "";

				// A post starting with "02" is rejected as binary and counted; a post shorter than
				// two characters throws here, outside the try.
				if(Evento.Substring(0, 2) == "02") { // binario
					// preve recebimento indevido de evento q nao seja do item 4.3
					WSLog.saveLOG("PackXMLTeleEventoCtrl Erro=Evento binario NumSeq=" + NumSeq + "Evento=" + Evento);
					qtdEventosErro++;
					return resultado1;
				}
				
				try {
					resultado1 += " <TeleEvento> ";
					resultado1 = resultado1 + "<NumeroSequenciaCtrl>" + NumSeq + "</NumeroSequenciaCtrl>";
					
					aux = ProcessaEventoCtrl(Evento, ref Continua, TempoLocalizacao, NumSeq, GeraCallProgress);
					resultado1 += aux;
					resultado1 += " </TeleEvento>";
				}
				catch(Exception exc) {
					// On failure aux is still "", so the check below also returns "".
					qtdEventosErro++;
					resultado1 = "";
					WSLog.saveLOG("PackXMLTeleEventoCtrl Erro=" + exc.Message + " NumSeq=" + NumSeq + "Evento=" + Evento);
				}

				// An empty fragment means the post was filtered or failed, and the wrapper is
				// dropped with it.
				if(aux == "") { // no tem tokens
					return "";
				}
			
					return resultado1;
		}
		
		
		
		// 221255
		static public string PackXMLTeleEventoCtrlImport(string Evento, string NumSeq)
		{		
			// monta post XML de Telelevento p/ prepará-lo p/ salvar no BD
			WSLog.saveLOG2("PackXMLTeleEventoCtrl NumSeq=" + NumSeq + "Evento=" + Evento);
			// Wraps an already built fragment without parsing it; only the sequence tag is added.
			string resultado1 = "";
			resultado1 += " <TeleEvento> ";
			resultado1 = resultado1 + "<NumeroSequenciaCtrlImport>" + NumSeq + "</NumeroSequenciaCtrlImport>";
		
			resultado1 += Evento;
			resultado1 += " </TeleEvento>";
			
			return resultado1;
		}
		
		/// <summary>
		/// "S" turns on the Localizacao tag in ProcessaEvento and any other value leaves it off;
		/// being static, the setting applies to every caller in the process.
		/// </summary>
		public static string VerificaLocalizacao = "N";
		/// <summary>
		/// "S" turns on the Cidade and UF tags in the same way.
		/// </summary>
		public static string ObtemCidadeRegiao = "N";
		
	}
	#endregion

}
