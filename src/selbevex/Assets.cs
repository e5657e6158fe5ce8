/*
 * Gathers the sound effects, fonts, colours and interface images that the program plays and draws
 * into one object of public fields, so other code reads a shared handle instead of loading an
 * asset itself. Load takes an ExtendedContentManager and fills the sounds through its generic
 * Load<SoundEffect> and every image through ContentLoad, which returns a textureStor.unit. Any
 * field read before Load runs is still null. Some fields and array slots are never assigned by
 * Load, so they keep their defaults unless a caller sets them, and code that reads them cannot
 * assume every slot is filled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using MNCExtend;

namespace selbevex
{
    /// <summary>
    /// A plain holder with no logic beyond its field initialisers; one Load call fills it, and
    /// because every field is public and not readonly, any caller may also replace a handle
    /// afterwards.
    /// </summary>
    public class Assets
    {
        /// <summary>
        /// Load fills both sound effects from the sfx folder; they stay null until then.
        /// </summary>
        public SoundEffect Alert;
        public SoundEffect Snip;
        /// <summary>
        /// Four colour entries created at default(Color); Load never writes them, so they hold that
        /// default unless a caller assigns them.
        /// </summary>
        public Color[] AutoLineColor = new Color[4];
        /// <summary>
        /// Load assigns none of the six SpriteFont fields declared here; they remain null until a
        /// caller sets them.
        /// </summary>
        public SpriteFont textule;
        public SpriteFont TextEntryFont;
        public SpriteFont sbfont;
        public SpriteFont esfont;
        public SpriteFont largeText, uberlargeText;
        /// <summary>
        /// Load fills every handle in this group except contextmenu_popup_body_image, which it
        /// leaves null.
        /// </summary>
        public textureStor.unit
        BackButton,
        SimpleArrow,
        AddChannel,
        KeyCap,
        contextmenu_popup_header_image,
        contextmenu_popup_body_image,
        pgrad,
        TriggerCursor,
        TriggerCursorTop,
        TriggerCursorBot,
        kb_alpha_LOWER,
        kb_alpha_UPPER,
        kb_accent_LOWER,
        kb_accent_UPPER,
        kb_sym,
        kb_alpha_LOWER_pressed,
        kb_alpha_UPPER_pressed,
        kb_accent_LOWER_pressed,
        kb_accent_UPPER_pressed,
        kb_sym_pressed,
        IMObscure,
        IMSelected,
        IMUnselected,
        IMSelectedBorder,
        IMUnselectedBorder
        ;
        /// <summary>
        /// kb_on and kb_off start as null and Load never assigns them, unlike the other kb_ images
        /// in the group above, which it does fill.
        /// </summary>
        public textureStor.unit kb_on = null;
        public textureStor.unit kb_off = null;
        /// <summary>
        /// Load assigns every handle in this group, but several asset names differ from the field
        /// names: Dialogue reads loadingmenu and livesend reads filetransfer. When swapping an
        /// image, search by asset path rather than by field name.
        /// </summary>
        public textureStor.unit
        perf_base,
        gradient,
        xfader_base,
        xfader_button,
        volume_wheel,
        volume_notch,
        volume_glow,
        volsign,
        volsign_oobleft,
        volsign_oobright,
        menuarrows,
        checkboxon,
        checkboxoff,
        companyLogos,
        livesend,
        FileDialogueTop, FileDialogueBottom,
        MenuDialogueTop, MenuDialogueTopOptions, MenuDialogueTopTutorials, MenuDialogueBottom,
        Dialogue, DialogueProgress,
        endMarker,
        loopStartMarker, loopEndMarker,
        AutomationCursor,
        AutomationStartMarker, AutomationEndMarker,
        newmenumask;
        /// <summary>
        /// Load fills all of these. companylogo comes from the splashscreen asset, while
        /// companyLogos in the group above comes from companylogos; the two field names differ only
        /// in the case of one letter, so check which one a caller means.
        /// </summary>
        public textureStor.unit infobar, infobar2, infobar3, visinfobar,
        mask, mask2,
        ytopurchase, xmb_arrow_down, xmb_left_button, xmb_right_button, xmb_pack_box, xmb_slice_glow, xmb_slice_glow_wcover,
        padicon, djheroicon,
        companylogo,
        oosmask,
        gridPattern,
        gridPattern2, megaicon,
        cpmask, acpmask, dacpmask,
        LoopNameBG,
        LoopNameBG2,
        LoopNameBGshadow;
        public textureStor.unit cmmask;
        /// <summary>
        /// Six slots that Load never fills; every entry is null after Load unless other code stores
        /// into it.
        /// </summary>
        public textureStor.unit[] ctypemask = new textureStor.unit[6];
        public textureStor.unit iconvs;
        public textureStor.unit clm, disk;
        /// <summary>
        /// Fifty slots, of which Load fills only indices 9 through 49; indices 0 to 8 stay null, so
        /// a lookup below 9 gets null.
        /// </summary>
        public textureStor.unit[] FXIMG = new textureStor.unit[50];
        /// <summary>
        /// Five-slot arrays, of which Load fills indices 1, 3 and 4; slots 0 and 2 stay null in
        /// both.
        /// </summary>
        public textureStor.unit[] FXIMGTop = new textureStor.unit[5];
        public textureStor.unit[] FXIMGBigTop = new textureStor.unit[5];
        public textureStor.unit menuSelected,
        menuSelectedSmall,
        menuUnselected,
        filemenuScrollUp,
        filemenuScrollDown;
        public textureStor.unit MixerBase, MixerText, MixerSelector, MixerSelectormixer, MixerGreenNotch, MixerRedNotch, MixerBlueNotch, MixeroffNotch;
        public textureStor.unit filemenuSelected,
        filemenuUnselected,
        filemenubodybg,
        mSprite,
        cursor,
        contextmenu_unselected,
        contextmenu_selected,
        contextmenu_scrollup,
        contextmenu_scrolldown,
        contextmenu_border,
        popupmenu_border,
        contextmenu_shadow,
        popupmenu_shadow;
        /// <summary>
        /// One image per anchor, filled by Load from context_anchor0 to context_anchor3.
        /// </summary>
        public textureStor.unit[] contextmenu_anchor = new textureStor.unit[4];
        public textureStor.unit menuBG,
        ybutton,
        textEditor,
        logo,
        image_slider,
        image_slider_curs,
        blankpackimg;
        /// <summary>
        /// Twenty slots for loading frames, but Load fills only 0 to 7, so a frame index of 8 or
        /// more reaches a null slot.
        /// </summary>
        public textureStor.unit[] throbber = new textureStor.unit[20];
        public textureStor.unit SideGradient;
        public textureStor.unit XboxButtons;

        /// <summary>
        /// Six separate handles loaded from the newXMB folder as 00 to 05, held as one field per
        /// file rather than as an array.
        /// </summary>
        public textureStor.unit xmb00;
        public textureStor.unit xmb01;
        public textureStor.unit xmb02;
        public textureStor.unit xmb03;
        public textureStor.unit xmb04;
        public textureStor.unit xmb05;

        /// <summary>
        /// Fills the fields from the given content manager, one asset per statement in a fixed
        /// order. If any call throws, the method stops there: fields assigned earlier keep their
        /// new handles, and those after it keep their old values. A null NPC throws on the first
        /// statement. Calling Load again assigns every loaded field anew.
        /// </summary>
        public void Load(ExtendedContentManager NPC)
        {
            // Each doubled backslash in a literal is one backslash in the asset name, so this
            // reads the relative path sfx\Alert.
            Alert = NPC.Load<SoundEffect>("sfx\\Alert");
            Snip = NPC.Load<SoundEffect>("sfx\\Snip");
            // Images go through ContentLoad, which returns the textureStor.unit kept in each
            // field, rather than through the generic Load used for the two sounds.
            xmb00 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\00");
            xmb01 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\01");
            xmb02 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\02");
            xmb03 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\03");
            xmb04 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\04");
            xmb05 = NPC.ContentLoad("Interface\\GuiImages\\newXMB\\05");
            KeyCap = NPC.ContentLoad("Interface\\keyboard\\KeyCap");
            BackButton = NPC.ContentLoad("Interface\\GuiImages\\backButton");
            SimpleArrow = NPC.ContentLoad("Interface\\GuiImages\\SimpleArrow");
            AddChannel = NPC.ContentLoad("Interface\\GuiImages\\addchannel");
            XboxButtons = NPC.ContentLoad("Interface\\GuiImages\\xboxButtons");
            SideGradient = NPC.ContentLoad("Interface\\GuiImages\\SideGradient");
            ybutton = NPC.ContentLoad("Interface\\GuiImages\\ybutton");
            // DialogueProgress reads the progress asset and pgrad reads perfectgradient, so these
            // names also differ from their fields.
            DialogueProgress = NPC.ContentLoad("Interface\\GuiImages\\progress");
            pgrad = NPC.ContentLoad("Interface\\GuiImages\\perfectgradient");
            TriggerCursor = NPC.ContentLoad("Interface\\GuiImages\\trigger_FH");
            TriggerCursorTop = NPC.ContentLoad("Interface\\GuiImages\\trigger_TP");
            TriggerCursorBot = NPC.ContentLoad("Interface\\GuiImages\\trigger_BP");
            companyLogos = NPC.ContentLoad("companylogos");
            companylogo = NPC.ContentLoad("splashscreen");
            menuarrows = NPC.ContentLoad("Interface\\GuiImages\\lrarrows");
            checkboxon = NPC.ContentLoad("Interface\\GuiImages\\checkboxon");
            checkboxoff = NPC.ContentLoad("Interface\\GuiImages\\checkboxoff");
            contextmenu_border = NPC.ContentLoad("Interface\\GuiImages\\context_border");
            popupmenu_border = NPC.ContentLoad("Interface\\GuiImages\\popupmenu_border_1");
            contextmenu_selected = NPC.ContentLoad("Interface\\GuiImages\\context_selected");
            contextmenu_unselected = NPC.ContentLoad("Interface\\GuiImages\\context_unselected");
            contextmenu_shadow = NPC.ContentLoad("Interface\\GuiImages\\context_shadow");
            // popupmenu_shadow reads filemenu_shadow, while popupmenu_border just above reads
            // popupmenu_border_1.
            popupmenu_shadow = NPC.ContentLoad("Interface\\GuiImages\\filemenu_shadow");
            contextmenu_scrollup = NPC.ContentLoad("Interface\\GuiImages\\context_scrollup");
            contextmenu_scrolldown = NPC.ContentLoad("Interface\\GuiImages\\context_scrolldown");
            IMObscure = NPC.ContentLoad("Interface\\GuiImages\\obscure");
            IMSelected = NPC.ContentLoad("Interface\\GuiImages\\panelselected");
            IMUnselected = NPC.ContentLoad("Interface\\GuiImages\\panelunselected");
            IMSelectedBorder = NPC.ContentLoad("Interface\\GuiImages\\panelselectedborder");
            IMUnselectedBorder = NPC.ContentLoad("Interface\\GuiImages\\panelunselectedborder");
            // Builds each name by appending the decimal index, so i = 2 gives context_anchor2; the
            // bound of 4 equals the array length, so every anchor slot is filled.
            for (int i = 0; i < 4; i++)
            { contextmenu_anchor[i] = NPC.ContentLoad("Interface\\GuiImages\\context_anchor" + System.Convert.ToString(i)); }
            // Prepends a literal 0 to the index, so i = 5 gives Loading\05. This yields two-digit
            // names only while i stays below 10; raising the bound past 10 would produce names
            // such as 010.
            for (int i = 0; i < 8; i++)
            { throbber[i] = NPC.ContentLoad("Interface\\Loading\\0" + System.Convert.ToString(i)); }
            // The file number is the index plus one, so FXIMG[9] reads fxIMG\10 and FXIMG[49]
            // reads fxIMG\50. Starting at 9 leaves FXIMG[0] to FXIMG[8] unloaded.
            for (int i = 9; i < 50; i++)
            { FXIMG[i] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\" + System.Convert.ToString(i + 1)); }
            // Names follow the pattern top, then the slot index, then 0 for FXIMGBigTop or 1 for
            // FXIMGTop, so slot 3 reads top30 here and top31 below.
            FXIMGBigTop[1] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top10");
            FXIMGBigTop[3] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top30");
            FXIMGBigTop[4] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top40");
            FXIMGTop[1] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top11");
            FXIMGTop[3] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top31");
            FXIMGTop[4] = NPC.ContentLoad("Interface\\GuiImages\\fxIMG\\top41");
            MixerBase = NPC.ContentLoad("Interface\\GuiImages\\mixerBASE");
            MixerText = NPC.ContentLoad("Interface\\GuiImages\\mixerTEXT");
            MixeroffNotch = NPC.ContentLoad("Interface\\GuiImages\\MixerOffNotch");
            MixerSelector = NPC.ContentLoad("Interface\\GuiImages\\mixerSELECTOR");
            MixerSelectormixer = NPC.ContentLoad("Interface\\GuiImages\\mixerSELECTORmixer");
            MixerGreenNotch = NPC.ContentLoad("Interface\\GuiImages\\mixerGREENNotch");
            MixerRedNotch = NPC.ContentLoad("Interface\\GuiImages\\mixerREDNotch");
            MixerBlueNotch = NPC.ContentLoad("Interface\\GuiImages\\mixerBLUENotch");
            // Keyboard images come in unpressed and pressed pairs: the -off asset goes to the
            // plain field and the -on asset to the _pressed field, and lc in the name marks the
            // LOWER variants.
            kb_alpha_LOWER = NPC.ContentLoad("Interface\\keyboard\\abcd-lc-off");
            kb_alpha_LOWER_pressed = NPC.ContentLoad("Interface\\keyboard\\abcd-lc-on");
            kb_alpha_UPPER = NPC.ContentLoad("Interface\\keyboard\\abcd-off");
            kb_alpha_UPPER_pressed = NPC.ContentLoad("Interface\\keyboard\\abcd-on");
            kb_accent_LOWER = NPC.ContentLoad("Interface\\keyboard\\accent-lc-off");
            kb_accent_LOWER_pressed = NPC.ContentLoad("Interface\\keyboard\\accent-lc-on");
            kb_accent_UPPER = NPC.ContentLoad("Interface\\keyboard\\accent-off");
            kb_accent_UPPER_pressed = NPC.ContentLoad("Interface\\keyboard\\accent-on");
            kb_sym = NPC.ContentLoad("Interface\\keyboard\\sym-off");
            kb_sym_pressed = NPC.ContentLoad("Interface\\keyboard\\sym-on");
            menuBG = NPC.ContentLoad("Interface\\GuiImages\\menubg");
            endMarker = NPC.ContentLoad("Interface\\GuiImages\\End_Indicator");
            menuSelected = NPC.ContentLoad("Interface\\GuiImages\\mainmenu_selected");
            menuSelectedSmall = NPC.ContentLoad("Interface\\GuiImages\\mainmenu_selected_small");
            menuUnselected = NPC.ContentLoad("Interface\\GuiImages\\mainmenu_unselected");
            loopStartMarker = NPC.ContentLoad("Interface\\GuiImages\\loop_start_Indicator");
            loopEndMarker = NPC.ContentLoad("Interface\\GuiImages\\loop_End_Indicator");
            xmb_arrow_down = NPC.ContentLoad("Interface\\xmb\\arrow_down");
            xmb_left_button = NPC.ContentLoad("Interface\\xmb\\left_button");
            xmb_right_button = NPC.ContentLoad("Interface\\xmb\\right_button");
            xmb_pack_box = NPC.ContentLoad("Interface\\xmb\\pack_box");
            xmb_slice_glow = NPC.ContentLoad("Interface\\xmb\\slice_glow");
            xmb_slice_glow_wcover = NPC.ContentLoad("Interface\\xmb\\slice_glow_wcover");
            ytopurchase = NPC.ContentLoad("Interface\\GuiImages\\ytopurchase");
            filemenuScrollUp = NPC.ContentLoad("Interface\\GuiImages\\filemenu_scroll_up");
            filemenuScrollDown = NPC.ContentLoad("Interface\\GuiImages\\filemenu_scroll_down");
            filemenuSelected = NPC.ContentLoad("Interface\\GuiImages\\filemenu_selected");
            // filemenuUnselected reads the bare filemenu asset with no suffix, unlike
            // filemenuSelected above it.
            filemenuUnselected = NPC.ContentLoad("Interface\\GuiImages\\filemenu");
            filemenubodybg = NPC.ContentLoad("Interface\\GuiImages\\filemenu_bodybg");
            mask = NPC.ContentLoad("Interface\\GuiImages\\playermask");
            newmenumask = NPC.ContentLoad("Interface\\GuiImages\\new_menu_mask");
            mask2 = NPC.ContentLoad("Interface\\GuiImages\\playermask2");
            volsign = NPC.ContentLoad("Interface\\GuiImages\\volsign");
            volsign_oobleft = NPC.ContentLoad("Interface\\GuiImages\\volsign_oob_left");
            volsign_oobright = NPC.ContentLoad("Interface\\GuiImages\\volsign_oob_right");
            perf_base = NPC.ContentLoad("Interface\\GuiImages\\perfBG");
            gradient = NPC.ContentLoad("Interface\\GuiImages\\gradient");
            xfader_base = NPC.ContentLoad("Interface\\GuiImages\\base_xfader");
            xfader_button = NPC.ContentLoad("Interface\\GuiImages\\button_xfader");
            volume_wheel = NPC.ContentLoad("Interface\\GuiImages\\wheel_volume");
            volume_notch = NPC.ContentLoad("Interface\\GuiImages\\notch_volume");
            volume_glow = NPC.ContentLoad("Interface\\GuiImages\\wheel_glow");
            textEditor = NPC.ContentLoad("Interface\\GuiImages\\texteditor");
            infobar = NPC.ContentLoad("Interface\\GuiImages\\infobar");
            infobar2 = NPC.ContentLoad("Interface\\GuiImages\\infobar2");
            infobar3 = NPC.ContentLoad("Interface\\GuiImages\\infobar3");
            visinfobar = NPC.ContentLoad("Interface\\GuiImages\\visinfobar");
            Dialogue = NPC.ContentLoad("Interface\\GuiImages\\loadingmenu");
            livesend = NPC.ContentLoad("Interface\\GuiImages\\filetransfer");
            FileDialogueTop = NPC.ContentLoad("Interface\\GuiImages\\filemenu_header");
            FileDialogueBottom = NPC.ContentLoad("Interface\\GuiImages\\filemenu_bottom");
            MenuDialogueTop = NPC.ContentLoad("Interface\\GuiImages\\mainmenu_header");
            MenuDialogueTopOptions = NPC.ContentLoad("Interface\\GuiImages\\options_header");
            MenuDialogueTopTutorials = NPC.ContentLoad("Interface\\GuiImages\\tutorials_header");
            MenuDialogueBottom = NPC.ContentLoad("Interface\\GuiImages\\mainmenu_bottom");
            // gridPattern and gridPattern2 read icon and icon2, and megaicon reads checked_grid,
            // so here too the field names do not follow the asset names.
            gridPattern = NPC.ContentLoad("Interface\\GuiImages\\icon");
            gridPattern2 = NPC.ContentLoad("Interface\\GuiImages\\icon2");
            megaicon = NPC.ContentLoad("Interface\\GuiImages\\checkered_grid");
            cpmask = NPC.ContentLoad("Interface\\GuiImages\\cpmask");
            acpmask = NPC.ContentLoad("Interface\\GuiImages\\acpmask");
            dacpmask = NPC.ContentLoad("Interface\\GuiImages\\dacpmask");
            LoopNameBG = NPC.ContentLoad("Interface\\GuiImages\\LoopNameBG");
            LoopNameBG2 = NPC.ContentLoad("Interface\\GuiImages\\LoopNameBG2");
            LoopNameBGshadow = NPC.ContentLoad("Interface\\GuiImages\\LoopNameshadow");
            cmmask = NPC.ContentLoad("Interface\\GuiImages\\cmmask");
            iconvs = NPC.ContentLoad("Interface\\GuiImages\\vagueselector");
            contextmenu_popup_header_image = NPC.ContentLoad("Interface\\GuiImages\\popupmenu_header");
            clm = NPC.ContentLoad("Interface\\GuiImages\\company_logo_mini");
            djheroicon = NPC.ContentLoad("Interface\\GuiImages\\djhero");
            padicon = NPC.ContentLoad("Interface\\GuiImages\\pad");
            disk = NPC.ContentLoad("Interface\\GuiImages\\disk");
            oosmask = NPC.ContentLoad("Interface\\GuiImages\\oosmask");
            // Several handles in this run read assets under other names: mSprite reads
            // Position_Indicator, cursor reads Selector, and AutomationStartMarker reads
            // automationMarker, without Start.
            mSprite = NPC.ContentLoad("Interface\\GuiImages\\Position_Indicator");
            AutomationCursor = NPC.ContentLoad("Interface\\GuiImages\\automationCursor");
            AutomationEndMarker = NPC.ContentLoad("Interface\\GuiImages\\automationEndMarker");
            AutomationStartMarker = NPC.ContentLoad("Interface\\GuiImages\\automationMarker");
            cursor = NPC.ContentLoad("Interface\\GuiImages\\Selector");
            logo = NPC.ContentLoad("Interface\\GuiImages\\logo");
            image_slider = NPC.ContentLoad("Interface\\GuiImages\\image_slide");
            image_slider_curs = NPC.ContentLoad("Interface\\GuiImages\\slide_curs");
            // The last assignment; blankpackimg comes from the xmb folder, like the xmb_ images,
            // rather than from GuiImages.
            blankpackimg = NPC.ContentLoad("Interface\\xmb\\blankpack");
        }
    }
}
