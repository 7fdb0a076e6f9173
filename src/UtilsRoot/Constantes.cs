/*
 * Holds the shared protocol constants and a pair of static XML readers. Constantes maps message
 * kinds, event numbers, tag-type ids and token ids to fixed values. The TecBus 3038 tokens are
 * short uppercase hexadecimal strings, while the event codes and the newer tokens are plain
 * integers, and a few integer tokens equal those hex strings read as numbers. XMLGen parses
 * caller-supplied XML into arrays passed by ref, appending one element at a time, and reports the
 * outcome as a string that is empty on success and otherwise holds one of its negative error
 * codes. Its two filtering methods strip characters outside a fixed set and uppercase the rest.
 */
using System;
using System.Web;

namespace UtilsRoot {
    /// <summary>
    /// Classe onde são declaradas as constantes necessarias
    /// </summary>
    public class Constantes {
        /// <summary>
        /// Prefixo utilizado nos comandos CAN
        /// </summary>
        public const string sPrefixCmd = "CMD_";

        /// <summary>
        /// Prefixo utilizado nos avisos de erro CAN
        /// </summary>
        public const string sPrefixErr = "ERR_";

        #region "Constantes para mensagens TecBus3038."

        /// <summary>
        /// Message-type codes are two-digit uppercase hexadecimal text compared as strings; "5F" is
        /// 95 read as hex. "5C" is also TK_VersaoMsg and "6A" is also TK_LogTerminal, so a single
        /// lookup that mixed message codes with token ids could not tell them apart.
        /// </summary>
        public const string MSG_ACORDAR = "5F";
        public const string MSG_ConfMacros = "5C";
        public const string MSG_MsgPreDefinida = "60";
        public const string MSG_PreencheFormulario = "6A";

        /// <summary>
        /// Error codes are held as text, so callers compare them as strings, not as numbers.
        /// </summary>
        public const string Erro_XML_Sleep = "308";
        public const string Erro_XML_TGPRS = "301";

        /// <summary>
        ///  Diferença em horas de Brasilia para GMT
        /// </summary>
        public const int DPLUS = 6;

        /// <summary>
        /// Near 1/1440 = 0.00069444, the share of a 24-hour day that one minute takes, so adding it
        /// to a day-based floating date moves that date by about a minute.
        /// </summary>
        public const double UM_MINUTO_FLUTUANTE = 0.0006944333;

        /// <summary>
        /// The value is the same text as the constant's own name.
        /// </summary>
        public const string dbZalnoNo = "dbZalnoNo";

        #region " O valor negativo é resposta do server.  Este preenche a tabela ControleServer"

        /// <summary>
        /// Values -41 through -67 are contiguous and -20 stands apart. -30 and -40 are taken by the
        /// two negative codes in the next region, so a new server reply code has to avoid all of
        /// these.
        /// </summary>
        public const int EVT_CONTROLE_LISTA_VEICULOS = -20;
        public const int EVT_CONTROLE_LISTA_OPERACAO = -41;
        public const int EVT_CONTROLE_ASSOC_OPERACAO = -42;
        public const int EVT_CONTROLE_LISTA_PERFIL_CONF = -43;
        public const int EVT_CONTROLE_ASSOC_PERFIL = -44;
        public const int EVT_CONTROLE_LISTA_PERFIL_DEF = -45;
        public const int EVT_CONTROLE_SOLIC_ALVOS = -46;
        public const int EVT_CONTROLE_SOLIC_CERCAS = -47;
        public const int EVT_CONTROLE_IMPORT_ALVOS = -48;
        public const int EVT_CONTROLE_IMPORT_CERCAS = -49;
        public const int EVT_CONTROLE_IMPORT_ROTAS = -50;
        public const int EVT_CONTROLE_SOLIC_MSG_FORM = -51;
        public const int EVT_CONTROLE_TRANS_OPERACAO = -52;
        public const int EVT_CONTROLE_TRANS_PERFIL = -53;
        public const int EVT_CONTROLE_TRANS_ALVOS = -54;
        public const int EVT_CONTROLE_TRANS_CERCAS = -55;
        public const int EVT_CONTROLE_TRANS_ROTAS = -56;
        public const int EVT_CONTROLE_STATUS_OPERACAO = -57;
        public const int EVT_CONTROLE_LOGIN_CLIENTE = -58;
        public const int EVT_CONTROLE_SOLIC_MSG_ELP = -59;
        public const int EVT_CONTROLE_SOLIC_MSG_ELP_RAST = -60;
        public const int EVT_CONTROLE_IMPORT_MSG_ELP = -61;
        public const int EVT_CONTROLE_TRANS_MSG_ELP = -62;
        public const int EVT_CONTROLE_SOLIC_MSG_PRE = -63;
        public const int EVT_CONTROLE_DIAG = -64;
        public const int EVT_CONTROLE_SOLIC_EVT_PER = -65;
        public const int EVT_CONTROLE_SOLIC_POS_VALIDA = -66;
        public const int EVT_CONTROLE_SOLIC_POS_CM = -67;

        #endregion

        #region " Constantes de eventos enviados pelo veículo "

        /// <summary>
        /// evento = -30
        /// Mensagem formatada rejeitada pelo veiculo na sua validação
        /// </summary>
        public const int EVT_MENSAGEM_FORMATADA_REJEITADA = -30;

        /// <summary>
        /// evento = -40
        /// Configuração do veiculo fora da base de dados, ou, SN do terminal inválido
        /// </summary>
        public const int EVT_ERRO_XML_INVALIDO = -40;

        /// <summary>
        /// evento = 104
        /// Evento personalizado convidas de 90 até 99
        /// </summary>
        public const int EVT_PERSONALIZADO = 104;

        /// <summary>
        /// <visão comp>Confirmação de operações remotas</visão>
        /// Event Code = 0x9A (154)
        /// evento de confirmação de operações remotas (falha ou execução).
        /// Adicionado na versão 304
        /// </summary>
        public const int EVT_CONFIRMACAO_OPER_REMOTA = 154;

        /// <summary>
        /// 132 and 133 are also EVT_SOLAR_BATCRITICA and EVT_SOLAR_BATBAIXA. A C# switch cannot
        /// list two names of one value as case labels, so code that receives these numbers must
        /// know from context which meaning applies.
        /// </summary>
        public const int EVT_CONTROLE_RESP_LOGIN_BASE = 132;
        public const int EVT_CONTROLE_RESP_CARGA_TERM = 133;

        public const int EVT_RESPOSTA_EVT_STATUS_BASE = 128;
        public const int EVT_STATUS_ENVIO_TELECOMANDO = 129;

        public const int EVT_CALL_PROGRESS = 140;

        /// <summary>
        /// 113 and 114 are consecutive; the other solar codes sit at 132 to 135 and 138.
        /// </summary>
        public const int EVT_SOLAR_POSAUTOMATICA = 113;
        public const int EVT_SOLAR_POSAVULSA = 114;

        /// <summary>
        /// The solar battery codes 132 to 135 overlap the login and terminal-load reply codes
        /// above, and 136 and 137 are not assigned in this class before 138.
        /// </summary>
        public const int EVT_SOLAR_BATCRITICA = 132;
        public const int EVT_SOLAR_BATBAIXA = 133;
        public const int EVT_SOLAR_BATNORMAL = 134;
        public const int EVT_SOLAR_STATUS_BATBAIXA = 135;
        public const int EVT_SOLAR_STATUS_BATNORMAL = 138;
        /// <summary>
        /// Evento de inicio de modo sleep (em versões a partir da 311).
        /// </summary>
        public const int EVT_INICIO_MODO_SLEEP = 57;
        public const int EVT_PROCESSAMENTO_PARADO = 210;

        #endregion
        #endregion

        #region "Identificadores de Tipos de Tags"

        /// <summary>
        ///Identificador de Byte.
        /// </summary>
        public const int mvrBYTE = 1;

        /// <summary>
        ///Identificador de Byte Reverso.
        /// </summary>
        public const int mvr_BYTE = 2;

        /// <summary>
        ///Identificador de Inteiro de 16 bits.
        /// </summary>
        public const int mvrINT16 = 3;

        /// <summary>
        ///Identificador de Inteiro de 16 bits Reverso.
        /// </summary>
        public const int mvr_INT16 = 4;

        /// <summary>
        ///Identificador de Inteiro de 32 bits.
        /// </summary>
        public const int mvrINT32 = 5;

        /// <summary>
        ///Identificador de Inteiro de 32 bits Reverso.
        /// </summary>
        public const int mvr_INT32 = 6;

        /// <summary>
        ///Identificador de Caracter.
        /// </summary>
        public const int mvrCARACTER = 7;

        /// <summary>
        ///Identificador de Real de 32 bits.
        /// </summary>
        public const int mvrREAL32 = 8;

        /// <summary>
        ///Identificador de Real de 64 bits.
        /// </summary>
        public const int mvrREAL64 = 9;

        /// <summary>
        ///Identificador de Lógico.
        /// </summary>
        public const int mvrLOGICO = 10;

        /// <summary>
        ///Identificador de Frase.
        /// </summary>
        public const int mvrFRASE = 11;

        /// <summary>
        ///Identificador de Hora.
        /// </summary>
        public const int mvrHORA = 12;

        /// <summary>
        ///Identificador de Data.
        /// </summary>
        public const int mvrDATA = 13;

        /// <summary>
        ///Identificador de Data e Hora.
        /// </summary>
        public const int mvrDATAHORA = 14;

        #endregion
        #region "Constantes dos Tokens do TecBus Novo"
        /// <summary>
        /// Tokens de Resposta ao Comando Encaminhamento de Mensagens e Encomendas
        /// </summary>
        public const int TK_ID_SEQ_MSG = 1;

        /// <summary>
        /// These integer tokens are the decimal form of the hex-string tokens in the 3038 region:
        /// 33 is 0x21 (TK_IdTerminal "21"), 56 is 0x38 (TK_Evento "38"), and 57 and 58 are 0x39 and
        /// 0x3A. Converting a token between the two forms therefore needs that change of base.
        /// </summary>
        public const int TK_CODMSG = 5;
        public const int TK_IDTERMINAL = 33;
        public const int TK_EVENTO = 56;

        public const int TK_TAM_COMPLEMENTOEVT = 57;
        public const int TK_COMPLEMENTOEVT = 58;

        #endregion
        #region "Eventos enviados pelo Tecbus"

        /// <summary>
        /// Decimal token ids; written as hex they would be "EB" and "F0", above the highest 3038
        /// string token "E6".
        /// </summary>
        public const int TK_ID_EVT_PERSONALIZADO = 235;
        public const int TK_EVT_SISTEMA = 240;
        //Eventos Veiculares
        /// <summary>
        /// Entrada em uma área de controle
        /// </summary>
        public const int EVT_CHEGADA = 4;
        /// <summary>
        /// Saída de uma área de controle
        /// </summary>
        public const int EVT_SAIDA = 5;
        /// <summary>
        /// Abriu o baú de carga do veículo.
        /// </summary>
        public const int EVT_ABERTURA_BAU = 13;
        /// <summary>
        /// Fechou o baú de carga do veículo.
        /// </summary>
        public const int EVT_FECHAMENTO_BAU = 14;
        /// <summary>
        /// Foi feito o engate do veículo com a carreta.
        /// </summary>
        public const int EVT_ENGATE_CARRETA = 24;
        /// <summary>
        /// Foi feito o desengate do veículo com a carreta.
        /// </summary>
        public const int EVT_DESENGATE_CARRETA = 25;
        /// <summary>
        /// Entrada em uma área circular de controle
        /// </summary>
        public const int EVT_ENTRADA_AREA = 22;
        /// <summary>
        /// Saída de uma área circular de controle
        /// </summary>
        public const int EVT_SAIDA_AREA = 23;
        /// <summary>
        /// Evento de temperatura de carga do veículo.
        /// </summary>
        public const int EVT_TEMPERATURA = 53;

        /// <summary>
        /// Target-area codes 120 to 125 are consecutive: enter and leave by area, then arrival and
        /// departure by command, then start and end of service.
        /// </summary>
        public const int EVT_ENTROU_AREA_ALVO = 120;
        public const int EVT_SAIU_AREA_ALVO = 121;
        public const int EVT_CMD_CHEGADA_ALVO = 122;
        public const int EVT_CMD_SAIDA_ALVO = 123;
        public const int EVT_INICIO_ATENDIMENTO = 124;
        public const int EVT_FIM_ATENDIMENTO = 125;


        /// <summary>
        /// The ELP arrival and departure pair, separate from the control-area pair 4/5 and the
        /// circular-area pair 22/23.
        /// </summary>
        public const int EVT_ELP_CHEGADA = 148;
        public const int EVT_ELP_SAIDA = 149;

        //Eventos de nível de aplicação
        public const int EVT_MENSAGEM_RECEPCAO_OK = 169;
        /// <summary>
        /// The timeout and processing-failure outcomes follow EVT_MENSAGEM_RECEPCAO_OK at 169.
        /// </summary>
        public const int EVT_TIMEOUT_RECEPCAO = 178;
        public const int EVT_FALHA_PROCESSAMENTO = 179;

        public const int EVT_TELEMETRIA_MTO = 184;

        /// <summary>
        /// Humidity alone and temperature plus humidity take 236 and 237, while plain load
        /// temperature is 53.
        /// </summary>
        public const int EVT_UMIDADE = 236;
        public const int EVT_TEMPERATURAUMIDADE = 237;

        /// <summary>
        /// The four codes 193 to 196 are consecutive.
        /// </summary>
        public const int EVT_ALARMES_EVENTOS_HYUNDAI = 193;

        public const int EVT_FALHA_MOTOR_HYUNDAI = 194;

        public const int EVT_FALHA_MAQUINA_HYUNDAI = 195;

        public const int EVT_INFO_PERIO_HYUNDAI = 196;

        #endregion
        #region "Constantes do TecBus Versão 3038"

        /// <summary>
        /// Each 3038 token id is uppercase hex text with no leading zero below 16 ("1", not "01"),
        /// so an exact string comparison does not match "01" or "2a".
        /// </summary>
        public const string TK_IdSeqMsg = "1";
        public const string TK_CodMsg = "5";
        public const string TK_DataHoraEmissao = "6";
        public const string TK_Origem = "2";
        public const string TK_Destino = "3";
        public const string TK_TipoMsg = "4";
        public const string TK_Prioridade = "7";
        public const string TK_IdTerminal = "21";
        public const string TK_Intervalo = "23";
        public const string TK_IdMensagem = "25";
        public const string TK_Texto = "26";
        public const string TK_IdMsgConfirmacao = "29";
        public const string TK_StsBase = "2A";
        public const string TK_TextoStsBase = "2B";
        public const string TK_TamFila = "2C";
        public const string TK_Ignicao = "2D";
        public const string TK_Latitude = "2E";
        public const string TK_Longitude = "2F";
        public const string TK_Validade = "30";
        public const string TK_DataHoraEvento = "31";
        public const string TK_IdadePosicao = "32";
        public const string TK_Velocidade = "33";
        public const string TK_Rumo = "34";
        public const string TK_StatusVeic = "35";
        public const string TK_CausaAutorizacao = "36";
        public const string TK_Ocorrencia = "37";
        public const string TK_Evento = "38";
        public const string TK_TamComplementoEvt = "39";
        public const string TK_ComplementoEvt = "3A";
        public const string TK_CodMsgPredefinida = "3C";
        public const string TK_VersaoMsg = "5C";
        public const string TK_ListaResultados = "51";
        public const string TK_StsLogin = "53";
        public const string TK_StsCarga = "54";
        public const string TK_StsCancelamento = "55";
        public const string TK_IdOperacaoRemota = "65";
        public const string TK_ListaPosicoes = "69";
        public const string TK_LogTerminal = "6A";
        public const string TK_HistPosicoes = "6B";
        public const string TK_DiagnosticoOpRemota = "6D";
        public const string TK_IntervaloDif = "6F";
        public const string TK_ExibicaoTeleevento = "70";
        public const string TK_IdAutorizacao = "72";
        public const string TK_Odometro = "76";
        public const string TK_StsEnvio = "28";
        public const string TK_IdStatus = "27";
        public const string TK_AmostraTrajetoria = "68";
        public const string TK_ConfirmaLeitura = "24";
        public const string TK_DataHoraFim = "59";
        public const string TK_DataHoraInicio = "58";
        public const string TK_IdCancelamento = "22";
        public const string TK_ListaAlvos = "62";
        public const string TK_ListaCercas = "64";
        /// <summary>
        /// "5B" is shared with TK_ListaSuporte, so a switch on token text can take only one of them
        /// as a case label, and a received "5B" cannot by itself tell list-config from support
        /// list.
        /// </summary>
        public const string TK_ListaConf = "5B";
        public const string TK_ListaPontoRotas = "6C";
        public const string TK_ListaRotas = "63";
        public const string TK_ListaTerminais = "50";
        public const string TK_ListaSuporte = "5B";
        /// <summary>
        /// "3F" is also TK_LTermRadio, so the same one-label rule applies to this pair.
        /// </summary>
        public const string TK_LTermAMPS = "3F";
        public const string TK_LTermDigitais = "44";
        public const string TK_LTermNet = "45";
        public const string TK_LTermHibrido = "46";
        public const string TK_LTermDPLUS = "41";
        public const string TK_LTermOrbComm = "42";
        public const string TK_LTermRadio = "3F";
        public const string TK_NomeMRast = "3D";
        public const string TK_OperacaoAlvos = "61";
        public const string TK_OperacaoCercas = "67";
        public const string TK_OperacaoRotas = "66";
        public const string TK_OperacaoLog = "57";
        public const string TK_SenhaMRast = "3E";
        public const string TK_TempoDesbloqueio = "71";
        public const string TK_ListaPercurso = "73";
        public const string TK_Excecao = "77";
        public const string TK_IdCadastro = "78";
        public const string TK_TeleeventoTD = "5A";
        public const string TK_Temperatura = "98";
        public const string TK_IDCarreta = "99";
        public const string TK_ConfigMsg = "9B";
        public const string TK_NListaParametros = "A0";
        public const string TK_NListaChInterurbana = "9C";
        public const string TK_NListaChInternacional = "9D";
        public const string TK_ListaParametros = "A1";
        public const string TK_ListaInterurbana = "9E";
        public const string TK_ListaInternacional = "9F";
        public const string TK_Tecnologia = "A4";
        public const string TK_Intervalo_SMS = "A2";
        public const string TK_Intervalo_IP = "A3";
        public const string TK_TecnologiaIntervalo = "A5";
        public const string TK_Intervalo_OP = "A6";
        public const string TK_Excecao_Temperatura = "A7";

        /// <summary>
        /// The connection-statistics tokens run from "79" to "82" (0x79 to 0x82) without gaps.
        /// </summary>
        public const string TK_Intervalo_IP_SMS = "74";
        public const string TK_DataHoraCnx = "79";
        public const string TK_Canal = "7A";
        public const string TK_TipoRegistro = "7B";
        public const string TK_TempoCnx = "7C";
        public const string TK_ContadorTX = "7D";
        public const string TK_ContadorRX = "7E";
        public const string TK_Duplicados = "7F";
        public const string TK_ErroCRC = "80";
        public const string TK_StatusText = "81";
        public const string TK_CallerID = "82";

        public const string TK_FlagCnxVeic = "C5";
        public const string TK_FlagCnxCCOM = "C6";

        // Tokens dos status reportados ao host da base (por exemplo via DPLUS)
        public const string TK_PerdaGPS = "84";
        /// <summary>
        /// The status tokens from "84" to "96" are not declared in numeric order: the seals use 88
        /// to 8A and 93, the batteries 94 and 95, and the lock failure 96, while 8B to 92 belong to
        /// the full-status group below.
        /// </summary>
        public const string TK_HodoInop = "85";
        public const string TK_FalhaFlash = "86";
        public const string TK_FalhaAbend = "87";
        public const string TK_LacreBau = "88";
        public const string TK_LacreCabine = "89";
        public const string TK_LacreCarreta = "8A";
        public const string TK_FalhaTravaMot = "96";
        public const string TK_BatIntOut = "94";
        public const string TK_BatExtOut = "95";
        public const string TK_EngateCarreta = "8E";
        public const string TK_LacreMotor = "93";

        // Status completo
        public const string TK_EstadoTerminal = "8B"; // TMV_StatusTerminal
        public const string TK_BotaoBau = "8C";       // TMV_TB_BotaoBau
        public const string TK_ChaveDesbloqueio = "8D"; // TMV_TB_ChaveDesbloqueio
        public const string TK_PortaEsquerda = "8F";  // TMV_TB_PortaEsquerda
        public const string TK_PortaDireita = "90";   // TMV_TB_PortaDireita
        public const string TK_PortaBau = "91";       // TMV_TB_PortaBau
        public const string TK_BotaoPanico = "92";    // TMV_TB_BotaoPanico

        // Eco-Energia
        public const string TK_ModoEcoEnergia = "B4";

        // Extrato
        public const string TK_Historico = "C4";

        // Slave
        public const string TK_IdBase = "A9";

        // Intervalo em IP
        public const string TK_IP = "B0";
        /// <summary>
        /// The IP and port tokens are adjacent, B0 and B1.
        /// </summary>
        public const string TK_Port = "B1";

        // Tentativas
        public const string TK_DHInicioEstatistica = "B5";
        /// <summary>
        /// Both counter sets use the same layout (tries, TX OK, RX OK, TX no data, RX no data, no
        /// sync), at B6 to BB for CSD and BC to C1 for DIG. Each DIG token is therefore its CSD
        /// counterpart plus 6, as in 0xB6 + 6 = 0xBC.
        /// </summary>
        public const string TK_CSDTentativas = "B6";
        public const string TK_CSDTXOK = "B7";
        public const string TK_CSDRXOK = "B8";
        public const string TK_CSDTXNoData = "B9";
        public const string TK_CSDRXNoData = "BA";
        public const string TK_CSDNoSync = "BB";
        public const string TK_DIGTentativas = "BC";
        public const string TK_DIGTXOK = "BD";
        public const string TK_DIGRXOK = "BE";
        public const string TK_DIGTXNoData = "BF";
        public const string TK_DIGRXNoData = "C0";
        public const string TK_DIGNoSync = "C1";

        // Quantidade de mensagens de GPRS/IP idendo até a base, no momento do protocolo de reposta gerado pelo terminal.
        public const string TK_Ocupadas = "C2";
        /// <summary>
        /// Tokens C7 to CC are consecutive, with macro operation, count and list at C8, C9 and CA.
        /// </summary>
        public const string TK_DataHoraAtualPos = "C7";
        public const string TK_OPERACAOMACROS = "C8";
        public const string TK_QUANTMACROS = "C9";
        public const string TK_LISTAMACROS = "CA";
        public const string TK_CODHASHMSG = "CB";
        public const string TK_COD_OPERACAO = "CC";

        /// <summary>
        /// D2 is not assigned in this class; the tokens resume at D3 through D7.
        /// </summary>
        public const string TK_CENTRAL_ALVO = "D0";
        public const string TK_DESABILITAR_GRPS = "D1";

        public const string TK_INTERVALO_DIF_DPLUS = "D3";

        public const string TK_PERIODO_DIF = "D4";
        public const string TK_COD_MSG_PRE = "D5";

        public const string TK_USANDO_DATA_HORA_LES = "D6";

        /// <summary>
        /// Identificador do terminal num satélite de baixa órbita
        /// </summary>
        public const string TK_TERMINAL_ID_SATELITE = "D7";


        /// <summary>
        /// DE and DF follow a gap after D7. E0 to E3, E5 and E6 continue below, and E4 is not
        /// assigned in this class.
        /// </summary>
        public const string TK_MESSAGE_ID = "DE";

        public const string TK_DATAHORA_LES = "DF";

        public const string TK_COD_ERRO_SECTRACK = "E0";
        public const string TK_CENTRAL_INTERVALO = "E1";
        /// <summary>
        /// Token que indica que o percurso anterior foi recebido duplicado pela central através do satélite.
        /// </summary>
        public const string TK_EVT_SATELITE_DUPLICADO = "E2";

        /// <summary>
        /// Token que indica qual foi a operadora celular utilizada para envio do percurso (Linha 1 ou Linha 2 do Cartão SIM).
        /// </summary>
        public const string TK_EVT_OPERADORA = "E3";

		/// <summary>
        /// Token que indica qual foi a operadora que foi utilizada ao conectar no ultimo envio tanto de posição quanto de eventos.
		/// </summary>
        public const string TK_OperadoraCelularAOperar = "E5";

        /// <summary>
        /// Token que indica qual o tipo do modelo do rastreador utilizado na criação do pacote.
        /// </summary>
        public const string TK_EVT_MODELO_RASTREADOR = "E6";

        #endregion
    }
}
/// <summary>
/// Summary description for XMLGen
/// </summary>
public class XMLGen {
    /// <summary>
    /// Holds no state and every member is static, so callers use the type without creating an
    /// instance.
    /// </summary>
    public XMLGen() {
    }

    /// <summary>
    /// Reads macro fields from the first MSGFMT element and appends one MsgFmtCampos per Campo to
    /// mfArr, which must be non-null and is extended rather than replaced. Returns "" when every
    /// field was read. Returns "-2" when a field or number is absent or unparsable, "-3" when field
    /// sizes pass 512 in total, and "-1" when the XML cannot be loaded or has no MSGFMT element.
    /// Entries appended before an error stay in mfArr.
    /// </summary>
    public static string getMF_Campos(string sXML, ref MsgFmtCampos[] mfArr) {
        string sRetorno = "";

        System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
        // Keeps LoadXml from fetching external DTDs or entities named in the input.
        xDoc.XmlResolver = null;
        try {
            xDoc.LoadXml(sXML);
            // These values are declared outside the loops. A macro that omits NomeMacro or
            // NroSeqMacro reuses the previous macro's value, and NroSeqMacro must come before the
            // Campo elements that use it, or int.Parse of "" throws and yields "-2".
            string sNomeMacro = "";
            string sNroSeqMacro = "";
            string sNomeCampo = "";
            string sTamCampo = "";
            string sLinCampo = "";
            string sColCampo = "";
            string sPosEdCampo = "";
            string sObrigCampo = "";
            string sTipoCampo = "";
            // Sums TamCampo across every macro in the document, not per macro.
            int nTamTotalMacro = 0;

            // GetElementsByTagName matches the name exactly, so the tag must be written MSGFMT in
            // uppercase; when it is absent, this line throws and the outer catch returns "-1".
            foreach (System.Xml.XmlNode xNode in xDoc.GetElementsByTagName(KEY_MsgFmt)[0].ChildNodes) {
                try {
                    // XmlNode does not override ToString, so this keeps only nodes whose runtime
                    // type is XmlElement and skips text, whitespace and comment nodes.
                    if (xNode.ToString().Equals("System.Xml.XmlElement")) {
                        foreach (System.Xml.XmlNode xNode1 in xNode.ChildNodes) {
                            // Both sides are uppercased, so these three element names match in any
                            // letter case, unlike the field names read through the indexer below.
                            if (xNode1.Name.ToUpper() == "NroSeqMacro".ToUpper()) {
                                sNroSeqMacro = xNode1.InnerText;
                            }
                            if (xNode1.Name.ToUpper() == "NomeMacro".ToUpper()) {
                                sNomeMacro = xNode1.InnerText;
                            }
                            if (xNode1.Name.ToUpper() == "Campo".ToUpper()) {
                                try {
                                    // The XmlNode indexer finds a child element by exact name and
                                    // gives null when none matches, so each field must use its
                                    // uppercase KEY_ name; a missing one throws here and becomes
                                    // "-2".
                                    sNomeCampo = xNode1[KEY_NomeCampo].InnerText;
                                    sTamCampo = xNode1[KEY_TamCampo].InnerText;
                                    sLinCampo = xNode1[KEY_LinCampo].InnerText;
                                    sColCampo = xNode1[KEY_ColCampo].InnerText;
                                    sPosEdCampo = xNode1[KEY_PosEdCampo].InnerText;
                                    sObrigCampo = xNode1[KEY_ObrigCampo].InnerText;
                                    sTipoCampo = xNode1[KEY_TipoCampo].InnerText;
                                }
                                catch {
                                    sRetorno = ERROR_MISSINGFIELD;
                                }

                                // After the first error no further fields are appended, though
                                // both loops keep running.
                                if (sRetorno.Length == 0) {
                                    int iArrPos = mfArr.Length;
                                    // Grows the array by one slot per field, copying it each time.
                                    System.Array.Resize(ref mfArr, iArrPos + 1);
                                    mfArr[iArrPos] = new MsgFmtCampos(sNomeMacro,
                                                                      int.Parse(sNroSeqMacro),
                                                                      sNomeCampo,
                                                                      sTamCampo,
                                                                      sLinCampo,
                                                                      sColCampo,
                                                                      sPosEdCampo,
                                                                      sObrigCampo,
                                                                      sTipoCampo);
                                    // The size is parsed after the entry is appended, so a
                                    // non-numeric TamCampo leaves that entry in mfArr, and the
                                    // per-node catch sets "-2".
                                    nTamTotalMacro += int.Parse(sTamCampo);
                                }
                                // Checked after appending, so the field that crosses the limit is
                                // kept: sizes 200, 200 and 150 give totals 200, 400 and 550, and
                                // the third field is already in mfArr when "-3" is set. The break
                                // leaves only the current macro's child loop, so later macros are
                                // still scanned but add nothing.
                                if (nTamTotalMacro > 512) {
                                    sRetorno = ERROR_MAXSIZEEXCEED;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch {
                    // Any other failure inside one child, such as an unparsable NroSeqMacro or
                    // TamCampo, sets "-2" and moves on to the next child.
                    sRetorno = ERROR_MISSINGFIELD;
                }
            }
        }
        catch {
            sRetorno = ERROR_INVALIDXML;
        }
        return sRetorno;
    }

    /// <summary>
    /// Collects database ids for each IDTERMINAL child of the first VEICULO element into iArr,
    /// which is extended rather than replaced. Serials for which DBGen.ExisteVeiculo returns false
    /// are reported as "N:serial:-4" joined by ';', so unknown "A1" and "B2" give
    /// "N:A1:-4;N:B2:-4". An empty result means every serial was found. Any exception is logged and
    /// returns "X:-1", with the ids appended so far left in iArr.
    /// </summary>
    public static string getIDTerminal(string sXML, ref int[] iArr) {
        string sRetorno = "";
        System.Text.StringBuilder sErros = new System.Text.StringBuilder("");
        System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
        xDoc.XmlResolver = null;
        try {
            xDoc.LoadXml(sXML);
            // The tag name is matched exactly, so it must be VEICULO in uppercase.
            foreach (System.Xml.XmlNode xNode in xDoc.GetElementsByTagName(KEY_Veiculo)[0].ChildNodes) {
                // Reset for each child, so a serial from an earlier node is not carried into a
                // later one.
                string sIDT = "";
                try {
                    if (xNode.ToString().Equals("System.Xml.XmlElement") && xNode.Name.Equals(KEY_IdTerminal)) {
                        sIDT = xNode.InnerText;
                    }
                }
                catch {
                }

                // Non-element children have names such as #text, so only IDTERMINAL elements reach
                // the lookup and the other children are passed over without an error entry.
                if (sRetorno.Length == 0 && xNode.Name.Equals(KEY_IdTerminal)) {
                    int IDT = 0;
                    // The serial text is passed exactly as read, without trimming.
                    if (DBGen.ExisteVeiculo(sIDT, ref IDT)) {
                        int iArrPos = iArr.Length;
                        System.Array.Resize(ref iArr, iArrPos + 1);
                        iArr[iArrPos] = IDT;
                    }
                    else {
                        if (sErros.Length > 0) {
                            sErros.Append(";");
                        }
                        sErros.Append(string.Format("N:{0}:{1}", sIDT, ERROR_INVALIDSN));
                    }
                }
            }
            // Empty when no serial failed the lookup.
            sRetorno = sErros.ToString();
        }
        catch (System.Exception ex) {
            UtilsRoot.WSLog.saveLOG(string.Format("getIDTerminal Exception=[{0}]", ex.Message));
            // The X: prefix marks a failure of the whole request, as distinct from the per-serial
            // N: entries.
            sRetorno = "X:" + ERROR_INVALIDXML;
        }
        return sRetorno;
    }

    /// <summary>
    /// Removes every character outside the kept set (ASCII letters and digits, space, uppercase Ç
    /// and the listed punctuation, including &lt; and &gt;), then uppercases the rest, so
    /// "&lt;a&gt;olá&lt;/a&gt;" becomes "&lt;A&gt;OL&lt;/A&gt;". Removal runs before uppercasing,
    /// so lowercase ç and accented letters are dropped rather than kept.
    /// </summary>
    public static string clearXMLFull(string sXML) {
        string sPattern = @"[^-_\\b\\r\\\/@ <>Ç?!=;,:.+*()&%$#'""a-zA-Z0-9]";
        sXML = System.Text.RegularExpressions.Regex.Replace(sXML, sPattern, "").ToUpper();
        return sXML;
    }

    /// <summary>
    /// Transliterates accented letters before filtering, so they survive instead of being removed.
    /// "São &amp; Cia &lt;x&gt;" becomes "Sao e Cia [x]", and the filter, whose kept set lacks &lt;
    /// &gt; [ and ], then gives "SAO E CIA X".
    /// </summary>
    public static string clearXMLField(string sField) {
        string sPattern = @"[^-_\\b\\r\\\/@ Ç?!=;,:.+*()&%$#'""a-zA-Z0-9]";
        // Both sequences must stay equal in length and aligned by position, since each character
        // is swapped for the one at the same index; a longer sOldCharSeq would throw
        // IndexOutOfRangeException.
        string sOldCharSeq = "&<>ÁÀÃÂÄáàãâäÉÈÊËéèêëÍÌÎÏíìîïÓÕÒÔÖóòõôöÚÙÛÜúùûüÇçÑñ";
        string sNewCharSeq = "e[]AAAAAaaaaaEEEEeeeeIIIIiiiiOOOOOoooooUUUUuuuuCcNn";
        for (int iRemover = 0; iRemover < sOldCharSeq.Length; iRemover++) {
            sField = sField.Replace(sOldCharSeq[iRemover], sNewCharSeq[iRemover]);
        }
        sField = System.Text.RegularExpressions.Regex.Replace(sField, sPattern, "").ToUpper();
        return sField;
    }

    /// <summary>
    /// Uppercased once when the type is initialized. GetElementsByTagName, Equals and the XmlNode
    /// indexer compare names exactly, so the input XML must use these uppercase element names.
    /// </summary>
    public static string KEY_Veiculo = "Veiculo".ToUpper();
    public static string KEY_IdTerminal = "IdTerminal".ToUpper();
    public static string KEY_MsgFmt = "MsgFmt".ToUpper();
    public static string KEY_Campo = "Campo".ToUpper();
    public static string KEY_NomeCampo = "NomeCampo".ToUpper();
    public static string KEY_TamCampo = "TamCampo".ToUpper();
    public static string KEY_LinCampo = "LinCampo".ToUpper();
    public static string KEY_ColCampo = "ColCampo".ToUpper();
    public static string KEY_PosEdCampo = "PosEdCampo".ToUpper();
    public static string KEY_ObrigCampo = "ObrigCampo".ToUpper();
    public static string KEY_TipoCampo = "TipoCampo".ToUpper();

    /// <summary>
    /// Codes are negative decimal text. getMF_Campos returns them bare, while getIDTerminal wraps
    /// them as "N:serial:-4" or "X:-1".
    /// </summary>
    public static string ERROR_INVALIDXML = "-1";
    public static string ERROR_MISSINGFIELD = "-2";
    public static string ERROR_MAXSIZEEXCEED = "-3";
    public static string ERROR_INVALIDSN = "-4";
    public static string ERROR_INVALIDMF = "-5";
    public static string ERROR_INVALIDDT = "-6";
    public static string ERROR_INVALIDIDMSGPRE = "-7";
    public static string ERROR_INVALIDIDMSGREC = "-8";
    public static string ERROR_INVALIDIDFLGREC = "-9";
    public static string ERROR_INVALIDIDBEXEC = "-10";
    public static string ERROR_NOTEVALUATED = "-100";
}
