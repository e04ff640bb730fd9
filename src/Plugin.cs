/*
 * Startup and teardown for the BepInEx plugin. Awake binds every setting to the plugin's config
 * file and resets the one-run self-target toggle. It then passes the Photon ID suffix to its
 * patch, clamps the two view offsets, hooks the camera pre-cull event and applies the Harmony
 * patches. OnDestroy undoes this: it unhooks the camera and Photon events, calls the restore and
 * unstick routines, and sweeps named scene objects. It then frees textures, materials and helper
 * objects, clears the cached fields and removes the Harmony patches, all inside one try block.
 */
using System;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SunMirror
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls this once when the plugin component is created. Every ConfigEntry field read
        /// elsewhere is assigned here, so none of them can be used before Awake has run.
        /// </summary>
        void Awake()
        {
            // Log and Instance are set first because later steps in this method already log
            // warnings, at the self-target reset and the ID suffix notice.
            Log = Logger;
            Instance = this;
            // Config.Bind looks up the section and key in the config file and returns the stored
            // value, or writes the default when the key is absent. The entry's type comes from the
            // default: Key.G gives a Key entry from the Input System. Renaming a section or key
            // starts a fresh entry with the default and leaves the old value unused.
            _equipKey = Config.Bind("Controls", "EquipKey", Key.G, "Взять/убрать зеркало.");
            _useKey = Config.Bind("Controls", "UseKey", Key.F, "Держать — светить зайчиком.");
            _selfTestKey = Config.Bind("Controls", "SelfTestKey", Key.H, "DEBUG: эмоут+падение на себе.");
            _thirdPersonKey = Config.Bind("Controls", "ThirdPersonKey", Key.C, "DEBUG: вид со стороны (посмотреть на себя).");
            _giveKey = Config.Bind("Controls", "GiveBinocularsKey", Key.B, "DEBUG: выдать бинокль в руку (тест рескина).");
            // A float default such as 2.8f makes a float entry. A saved value is parsed back into
            // that type, so changing a default's type also changes how an existing file is read.
            _tpDistance = Config.Bind("Controls", "ThirdPersonDistance", 2.8f, "Дистанция камеры со стороны.");
            _range = Config.Bind("Spot", "Range", 150f, "Дальность (метры).");
            _spotSize = Config.Bind("Spot", "Size", 0.5f, "Базовый диаметр пятна (вблизи).");
            _spread = Config.Bind("Spot", "SpreadPerMeter", 0.009f, "Прибавка к диаметру на метр (рассеяние). 0.009 — настоящая расходимость солнечного зайчика: угловой размер Солнца 0,53 градуса даёт ~9 мм на метр. На 60 м пятно около метра.");
            _spotGlow = Config.Bind("Spot", "Glow", 14f, "Яркость прожектора.");
            // The delay is in real seconds and is read as a float. It only matters for the debug
            // self-blind path.
            _selfBlindDelay = Config.Bind("Debug", "SelfBlindDelaySeconds", 8f, "Через сколько секунд после F2 ослепить тебя самого. Нужно, чтобы успеть залезть на скалу и посмотреть, что ослепление и падение делают с тем, кто висит на стене.");
            _useLight = Config.Bind("Spot", "UseLight", true, "Подсвечивать место попадания настоящим источником света. Выключить, если на соседних поверхностях заметно мерцание.");
            _heightFactor = Config.Bind("Spot", "HeightFactor", 2f, "Высота источника = размер×это (больше = мягче край).");
            _lightReach = Config.Bind("Spot", "LightReachBeyond", 0.3f, "На сколько метров прожектор светит за поверхность попадания. Больше — мягче край пятна, но начинает подсвечивать то, что стоит за целью.");
            _smooth = Config.Bind("Spot", "SmoothSpeed", 22f, "Сглаживание хода пятна (больше = резче/быстрее).");
            _showSprite = Config.Bind("Spot", "ShowSprite", true, "Яркий спрайт в центре пятна.");
            _spriteBright = Config.Bind("Spot", "SpriteBrightness", 2.4f, "Яркость зайчика. Больше 1 — уходит в пересвет и ловит блум; на ярком песке меньше 1.5 не читается.");
            _ringStrength = Config.Bind("Spot", "ContrastRing", 0f, "ОПЫТНОЕ, по умолчанию выключено. Тёмный ободок вокруг зайчика: аддитивное пятно на ярком песке не читается, ободок затемняет фон по краю и возвращает контраст. Включать значением 0.3-0.6.");
            _requireSun = Config.Bind("Spot", "RequireSunlight", true, "Светить только когда солнце падает на игрока (день и не в тени).");
            _fallSeconds = Config.Bind("Effect", "FallSeconds", 1.6f, "Секунд рэгдолла.");
            _fallShake = Config.Bind("Effect", "FallShake", 10f, "Тряска экрана у падающей жертвы. Единицы — как у самой игры: приземление зовёт 5, срыв на стене 10, лава 5, удары по интерфейсу до 30. Старое значение 0.6 было в разы ниже самой слабой штатной тряски, и его просто не чувствовалось. У игрока с настройкой «меньше тряски» значение делится на 2 и обрезается до 3, так что выше 6 ставить бессмысленно.");
            _fallAtMax = Config.Bind("Emote", "FallAtMaxBlind", true, "Ронять цель, когда накопится MaxBlindSeconds ослепления. Падение летит штатным RPC игры, поэтому валит и тех, у кого мода нет. Выключить, если в лобби это лишнее.");
            _applyStatuses = Config.Bind("Effect", "ApplyStatuses", false, "Spores/Drowsy (на незнакомцах может не сработать).");
            _sporesAmount = Config.Bind("Effect", "SporesAmount", 0.5f, "Кол-во Spores.");
            _drowsyAmount = Config.Bind("Effect", "DrowsyAmount", 0.4f, "Кол-во Drowsy.");
            _glareStrength = Config.Bind("Effect", "GlareStrength", 0.75f, "Сила засвета экрана, когда светят в тебя (0..1).");
            _useEmote = Config.Bind("Emote", "UseEmote", true, "Эмоут-реакция перед станом.");
            _emoteName = Config.Bind("Emote", "EmoteName", "Defeat", "Имя эмоута ослепления. Берите английский ключ из списка по клавише N (Defeat, Nono, Wave...), а НЕ локализованную подпись: локализованная зависит от языка игры и у английского игрока не сопоставится.");
            _stunDelay = Config.Bind("Emote", "StunDelaySeconds", 5f, "Секунд светить в глаза до падения (эмоут+звёздочки всё это время).");
            _blindHoldSeconds = Config.Bind("Emote", "BlindHoldSeconds", 6f, "Сколько держится ослепление после попадания зайчика в глаза.");
            _poseFreezeDelay = Config.Bind("Emote", "PoseFreezeDelay", 0.55f, "Через сколько секунд после начала эмоута заморозить позу (руки у глаз).");
            _rigAimTime = Config.Bind("Debug", "RigAimSeconds", 1f, "Сколько зеркало-стенд наводит зайчика до ослепления.");
            // With the default false, the debug keys listed in the description stay inactive
            // unless a player turns them on in the file.
            _debugKeys = Config.Bind("Debug", "DebugKeys", false, "Отладочные клавиши: F1-F12, B C H J K L M N O P U V Y, 0, запятая и точка, скобки/-/= и нумпад (наклон диска). По умолчанию выключены: обычному игроку они не нужны.");
            _freezeNoon = Config.Bind("Debug", "FreezeNoon", false, "Держать игровое время на полудне. Для отладки и съёмки: иначе солнце садится посреди работы и зайчик перестаёт работать.");
            _autoJoinRoom = Config.Bind("Debug", "AutoJoinHandshakeRoom", false, "Отладка на одной машине: при запуске сам войти в комнату, имя которой хост положил в sunmirror_room.txt (клавиша F7). Ставится только на втором клиенте.");
            // StartCoroutine runs AutoJoinLoop at once, up to its first yield, inside Awake. At
            // that moment only the entries bound above this line exist, and every field bound
            // further down is still null.
            if (_autoJoinRoom.Value) StartCoroutine(AutoJoinLoop());
            // The entry is bound even though it is switched off right below, so the key stays in
            // the file and can be read back.
            _selfTarget = Config.Bind("Debug", "SelfTarget", false, "Луч всегда бьёт в тебя — тест эффекта без второго игрока (клавиша J). Сбрасывается при каждом запуске: это тумблер на один заход, а не настройка.");
            // A saved true is turned back to false and Config.Save writes the file straight away.
            // The next launch therefore starts with the toggle off, and a warning is logged.
            if (_selfTarget.Value) { _selfTarget.Value = false; Config.Save();
                Log.LogWarning("Debug/SelfTarget был включён в конфиге — выключил. Иначе зайчик слепил бы тебя самого, а не цель. Включается клавишей J на один заход."); }
            // From here the Emote entries continue. Their defaults, such as 4 seconds for
            // MaxBlindSeconds and 0.4 for BeamLingerSeconds, are only starting values, and this
            // method does not check any of them against the others.
            _blindOn = Config.Bind("Emote", "BlindStars", true, "Ослепление со звёздочками над головой (Affliction_Blind).");
            _blindAfflictionSeconds = Config.Bind("Emote", "BlindAfflictionSeconds", 0.6f, "Мин. длительность нативного Affliction_Blind за одно обновление (сетевое, видно всем). Это же задаёт, насколько эффект переживает уход луча у игроков без мода.");
            _spiralEyesNet = Config.Bind("Emote", "SpiralEyesForEveryone", true, "Показывать спиральные глаза и игрокам БЕЗ мода, родным методом игры. Рот так передать нельзя — у него сетевого пути нет, он остаётся только у владельцев мода.");
            _rootVictim = Config.Bind("Emote", "RootVictim", true, "Обездвиживать ослеплённого штатным механизмом игры (RPCA_Stick): крепление к миру, тело остаётся жёстким, поза и мимика видны. Работает у игрока БЕЗ мода, урона не наносит, на стене не срывает. Игра снимает крепление сама через 4 секунды. Падение (RPCA_Fall) здесь намеренно не используется: оно обнуляет контроль над телом, и тогда вся поза пропадает — остаётся мгновенно обмякший человек.");
            _rootRepeat = Config.Bind("Emote", "RootRepeatSeconds", 0.5f, "Как часто обновлять крепление, пока луч держится на глазах. 0 — один раз. Обновление нужно из-за самой игры: jumpAction подписан на JumpStickEffect, и каждый прыжок приближает освобождение на 0.5–1.5 с при пороге 4 с. Новое крепление счётчик обнуляет, поэтому при 0.5 с напрыгать побег не выходит.");
            _rootFallShake = Config.Bind("Emote", "RootFallShake", 5f, "Сила тряски камеры у жертвы. 0 — без тряски. Шлётся лично ей: тряска в игре идёт через синглтон GamefeelHandler, и общим вызовом затрясло бы всё лобби.");
            _blindStatusType = Config.Bind("Emote", "BlindStatusType", "Drowsy", "Какое состояние игры навешивать ослеплённому: Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Arrow, Petrify, FlyTrap. Drowsy выбран по умолчанию как самый безобидный: он сам стекает со временем. Spores опасен — при 0.5 начинается превращение в зомби.");
            _blindStatusAmount = Config.Bind("Emote", "BlindStatusAmount", 0f, "Сколько состояния добавлять в НАЧАЛЕ каждого ослепления. 0 — не добавлять. Это единственный известный способ дать игроку БЕЗ мода экранный эффект, звук и частицы: RPCA_Stick несёт состояние пятым аргументом и зовёт AddStatus с fromRPC: true на клиенте жертвы, а тот сам рисует эффект, потому что персонаж жертвы для её клиента локальный. По умолчанию выключено: состояния в PEAK наносят настоящий урон и копятся, так что величину подбирать с малого.");
            _chargeDrain = Config.Bind("Emote", "BlindChargeDrain", 0.5f, "Как быстро стекает накопленное ослепление, когда луч ушёл с глаз (доля от реального времени). 1.0 — стекает ровно столько же, сколько копилось; 0 — не стекает вовсе, цель запоминает всё.");
            _synthVolume = Config.Bind("Emote", "SynthVolume", 0.55f, "Громкость своего (синтезированного) звука.");
            _synthPitch = Config.Bind("Emote", "SynthPitch", 1f, "Высота своего звука. 0.8 — ниже и глуше, 1.3 — выше и звонче.");
            _reactionEvery = Config.Bind("Emote", "ReactionEverySeconds", 1.2f, "Как часто повторять удар головой и звук при непрерывном ослеплении. Защита от «пулемёта» при поводке луча по лицу.");
            _netSendEvery = Config.Bind("Emote", "NetSendEverySeconds", 0.25f, "Как часто слать ослепление по сети, пока луч на цели (каждый кадр — флуд).");
            _flinch = Config.Bind("Emote", "VanillaFlinch", true, "Отдёргивание головы при попадании. Единственное, что физически чувствует игрок БЕЗ мода: сетевой метод самой игры.");
            _flashEmission = Config.Bind("Model", "FlashEmission", 2.2f, "Яркость свечения зеркала во время свечения зайчиком. Выше 3 начинает раскачивать автоэкспозицию игры, и вся сцена заметно пульсирует.");
            _flashPulse = Config.Bind("Model", "FlashPulseAmount", 0.06f, "Насколько свечение зеркала пульсирует (доля от яркости). Было 0.3 — именно это и давало мерцание всей сцены. 0 — ровное свечение.");
            _flashPulseSpeed = Config.Bind("Model", "FlashPulseSpeed", 12f, "Скорость пульсации свечения. 12 даёт период около полусекунды.");
            _signalGrow = Config.Bind("Spot", "SignalGrowPerMeter", 0.02f, "Насколько вспышка на зеркале растёт с каждым метром — чтобы её было видно издалека.");
            _signalMax = Config.Bind("Spot", "SignalMaxSize", 3.5f, "Потолок размера вспышки. Без него на дальней дистанции зеркало заслоняет пол-экрана.");
            _signalLightBright = Config.Bind("Spot", "SignalLightBrightness", 0f, "Точечный свет у вспышки на зеркале. 0 — выключен, и это правильное значение. Он светил во все стороны на восемь метров, и было видно, как зеркало подсвечивает землю и стены рядом с тобой: второй источник света там, где должен быть только зайчик. Включать, только если зеркало нужно видно издалека ценой этой засветки.");
            _maxBlind = Config.Bind("Emote", "MaxBlindSeconds", 4f, "Потолок накопленного ослепления: после него цель роняет и наступает пауза. Совпадает с 4 секундами, через которые игра сама снимает удержание, — иначе между освобождением и падением образуется разрыв.");
            _beamLinger = Config.Bind("Emote", "BeamLingerSeconds", 0.4f, "Сколько ослепление держится после ухода луча с глаз. Держит эффект между сетевыми посылками, поэтому должно быть больше NetSendEverySeconds (0.25).");
            _cooldown = Config.Bind("Emote", "CooldownSeconds", 4f, "Пауза, в течение которой ту же цель ослепить нельзя. Защита от удержания в цикле.");
            _eyesOnly = Config.Bind("Emote", "EyesOnly", true, "Слепить только при попадании в голову. Выключить — слепит попадание в любую часть тела, как было в 0.1.3.");
            _eyesRadius = Config.Bind("Emote", "EyesRadius", 0.45f, "Радиус вокруг головы (в метрах), в котором попадание считается попаданием в глаза. Прямое попадание в коллайдер головы засчитывается всегда, независимо от радиуса. Меньше 0.25 — попасть почти невозможно, больше 0.6 — ловит плечи и грудь.");
            _flinchForce = Config.Bind("Emote", "VanillaFlinchForce", 14f, "Сила отдёргивания головы. Больше 30 валит персонажа — нам нужно вздрагивание, а не нокдаун.");
            _staggerForce = Config.Bind("Emote", "StaggerForce", 9f, "Толчок всего тела в момент попадания — жертву качает назад. 0 — выключить. Больше 20 валит с ног.");
            _wobbleForce = Config.Bind("Emote", "WobbleForce", 7f, "Сила покачивания, пока держится ослепление. Жертва топчется и шатается, прикрывая лицо. 0 — стоять столбом.");
            _wobbleEvery = Config.Bind("Emote", "WobbleEverySeconds", 0.35f, "Как часто толкать при покачивании. Меньше — суетливее.");
            _shakeOffForce = Config.Bind("Emote", "ShakeOffForce", 11f, "Встряс в момент, когда луч ушёл — чтобы конец эффекта тоже читался. 0 — выключить.");
            _emoteB = Config.Bind("Emote", "BlindEmoteB", "A_Scout_Emote_Nono", "Второй эмоут, с которым чередуется основной: жертва то закрывается руками, то отмахивается. Пусто — держать одну позу, как раньше. Список имён печатает клавиша N.");
            _emoteSwapEvery = Config.Bind("Emote", "EmoteSwapSeconds", 1.1f, "Как часто чередовать позу со вторым эмоутом. 0 — не чередовать, держать только первую позу.");
            _emoteFirstHold = Config.Bind("Emote", "EmoteFirstHoldSeconds", 1.5f, "Сколько держать первую позу (руки к глазам), прежде чем начать чередование со вторым эмоутом. Это и задаёт порядок: сначала закрылся, потом отмахивается.");
            _blindSfx = Config.Bind("Emote", "BlindSfxName", "synth:bell", "Звук при попадании в глаза. Пусто — без звука. Свои варианты: synth:bell, synth:shing, synth:sparkle, synth:wobble, synth:zap, synth:hum. Можно подставить и звук игры — список печатает клавиша N.");
            _nativeBlindOnSelf = Config.Bind("Emote", "NativeBlindOnSelf", false, "Вешать нативное ослепление игры (с экранной пеленой) на СЕБЯ. Для тестов обычно false — слепит только звезда.");
            _blindMouth = Config.Bind("Emote", "BlindMouthName", "", "Рот ослеплённого: имя варианта из Customization.mouths (список печатает клавиша N). Пусто — рот не менять.");
            _poseFreezeAt = Config.Bind("Emote", "PoseFreezeAt", 0.35f, "Кадр клипа эмоута (0..1), на котором держим позу. Подбор в игре: F9 раньше, F10 позже.");
            _poseSwing = Config.Bind("Emote", "PoseSwing", 0.07f, "Насколько водить кадр позы туда-обратно вокруг PoseFreezeAt. 0 — застывшая поза, как было. Это и даёт движение рук у лица.");
            _poseSwingSpeed = Config.Bind("Emote", "PoseSwingSpeed", 4.5f, "Скорость этого покачивания позы.");
            _poseLoop = Config.Bind("Emote", "PoseLoop", true, "Проигрывать эмоут по кругу всё время ослепления. Выключить — держать один кадр (PoseFreezeAt), как было в 0.1.3.");
            _poseLoopSpeed = Config.Bind("Emote", "PoseLoopSpeed", 0.6f, "Скорость прокрутки эмоута по кругу. Больше — быстрее жмурится.");
            _poseLoopSpan = Config.Bind("Emote", "PoseLoopSpan", 0.3f, "Какую долю клипа гонять по кругу, начиная с PoseFreezeAt. Весь клип (1.0) опускает руки в конце — поэтому берём только участок, где руки у лица.");
            _mirrorItemName = Config.Bind("Model", "MirrorItemName", "Frisbee", "Английское имя предмета-зеркала (Item.UIData.itemName). Зайчик работает только когда этот предмет реально в руках.");
            _sfxFilter = Config.Bind("Emote", "SfxAuditionFilter", "sunspray|badgepopup|amulet|jingle|ping|petrify|curse|morale|banana|airhorn|uhhh|scoutshonor", "Подбор звука: клавиша . проигрывает следующего кандидата, , повторяет текущего. Несколько подстрок через '|', кандидаты идут в этом порядке. Понравившееся имя вписать в BlindSfxName.");
            _showModel = Config.Bind("Model", "ShowModel", true, "Показывать модель зеркала в руке.");
            _backPlate = Config.Bind("Model", "BackPlate", true, "Непрозрачная задняя крышка с надписью SIGNAL MIRROR. Без неё изнанка зеркала тоже отражает, потому что у меша один материальный слот.");
            _backPlateGap = Config.Bind("Model", "BackPlateGap", 0.006f, "Зазор между зеркальной плоскостью и задней крышкой (метры). Мало — крышка проступает сквозь зеркало, много — виден торец.");
            _backPlateScale = Config.Bind("Model", "BackPlateScale", 0.92f, "Размер крышки относительно диска. Меньше 1, чтобы по краю оставался ободок самого зеркала.");
            _autoBlind = Config.Bind("Debug", "AutoBlindNearest", false, "Непрерывно ослеплять ближайшего, как будто держишь луч. Для клиента, за которым никто не сидит: он работает мишенью-обидчиком, пока ты играешь на другом.");
            _autoBlindRange = Config.Bind("Debug", "AutoBlindRange", 30f, "Дальность автоослепления в метрах.");
            _userIdSuffix = Config.Bind("Debug", "PhotonUserIdSuffix", "", "Приписка к идентификатору Photon, например -sm2. Нужна только когда на одной машине запущены два клиента под одним аккаунтом Steam. Пусто — обычная игра, ничего не меняется.");
            // The suffix is copied onto the patch class before PatchAll runs further down, so the
            // patched code already has it when it first runs. The null-coalescing fallback to ""
            // keeps the Length check below from ever seeing null.
            UserIdSuffixPatch.Suffix = _userIdSuffix.Value ?? "";
            // A non-empty suffix, for example "-sm2", is logged as a warning. An empty string
            // leaves the Photon ID unchanged and logs nothing.
            if (UserIdSuffixPatch.Suffix.Length > 0) Log.LogWarning("Идентификатор Photon получит приписку '" + UserIdSuffixPatch.Suffix + "' — это режим двух клиентов на одной машине.");
            _prefabDumpAtStart = Config.Bind("Debug", "PrefabDumpSecondsAfterStart", 0f, "Через сколько секунд после запуска вывести список префабов самому, без клавиши G. 0 — не выводить.");
            // The delay becomes an absolute deadline on the real-time clock. A setting of 20 read
            // at realtimeSinceStartup 3.5 gives _prefabDumpAt = 23.5. Zero or a negative value
            // leaves _prefabDumpAt untouched.
            if (_prefabDumpAtStart.Value > 0f) _prefabDumpAt = Time.realtimeSinceStartup + _prefabDumpAtStart.Value;
            _prefabFilter = Config.Bind("Debug", "PrefabDumpFilter", "vfx", "Подстрока для списка префабов по клавише G. Пусто — вывести все (их тысячи). Несколько подстрок через '|'.");
            _ownIcon = Config.Bind("Model", "ReplaceInventoryIcon", true, "Подменять иконку предмета в инвентаре: иначе зеркало показывается в слоте как обычная тарелочка.");
            // The Model entries hold size, scale and offsets for the held model. They are stored
            // as plain floats, with no range check in this method.
            _targetSize = Config.Bind("Model", "BaseSize", 0.3f, "Габарит модели (метры).");
            _heldScale = Config.Bind("Model", "HeldScale", 1f, "Множитель масштаба.");
            _offX = Config.Bind("Model", "HeldOffsetX", 0.18f, "Смещение: вправо.");
            _offY = Config.Bind("Model", "HeldOffsetY", -0.12f, "Смещение: вниз.");
            _offZ = Config.Bind("Model", "HeldOffsetZ", 0.45f, "Смещение: вперёд.");
            _yaw = Config.Bind("Model", "HeldYaw", 0f, "Поворот Y.");
            _pitch = Config.Bind("Model", "HeldPitch", 0f, "Поворот X.");
            _roll = Config.Bind("Model", "HeldRoll", 0f, "Поворот Z.");
            // ---- RESKIN: превратить Frisbee(Clone) в моё зеркало ----
            _reskinEnabled = Config.Bind("Reskin", "Enabled", true, "Превращать бинокль в зеркало (рескин).");
            // The Reskin entries mirror the Model ones with their own section names, so the two
            // sets of offsets are stored and read apart.
            _reskinScale = Config.Bind("Reskin", "Scale", 0.22f, "Габарит модели зеркала на бинокле (метры).");
            _rOffX = Config.Bind("Reskin", "OffsetX", 0f, "Смещение модели: вправо.");
            _rOffY = Config.Bind("Reskin", "OffsetY", 0f, "Смещение модели: вверх.");
            _rOffZ = Config.Bind("Reskin", "OffsetZ", 0f, "Смещение модели: вперёд.");
            _rYaw = Config.Bind("Reskin", "Yaw", 0f, "Поворот Y.");
            _rPitch = Config.Bind("Reskin", "Pitch", 0f, "Поворот X.");
            _rRoll = Config.Bind("Reskin", "Roll", 0f, "Поворот Z.");
            _glintOn = Config.Bind("Reskin", "Glint", true, "Солнечный блик-вспышка на зеркале.");
            _glintSize = Config.Bind("Reskin", "GlintSize", 0.5f, "Размер блика в покое (метры).");
            _glintFlashMul = Config.Bind("Reskin", "GlintFlashMultiplier", 5f, "Во сколько раз блик раздувается при наводке на тиммейта (вспышка ослепления).");
            _viewLowerY = Config.Bind("Reskin", "ViewLowerY", 0.45f, "Опустить хват (руки+зеркало) в 1-м лице вниз, метры.");
            _viewFwd = Config.Bind("Reskin", "ViewForward", 0.1f, "Сдвинуть хват вперёд в 1-м лице, метры.");
            _discTilt = Config.Bind("Reskin", "DiscTilt", 65f, "Наклон тарелочки, чтобы зеркальная сторона смотрела вперёд (градусы).");
            // The Reflection entries are bound with an int default for the resolution and the
            // frame interval. The ranges given in their descriptions, such as 64..512, are not
            // enforced in this method.
            _realMirrorOn = Config.Bind("Reflection", "RealMirror", true, "Настоящее зеркало шейдером игры GD/Mirror (камера в текстуру). Дороже всего.");
            _realMirrorRes = Config.Bind("Reflection", "RealMirrorResolution", 256, "Разрешение текстуры отражения (64..512). Меньше = дешевле.");
            _realMirrorEvery = Config.Bind("Reflection", "RealMirrorEveryNthFrame", 2, "Обновлять отражение раз в N кадров. Больше = дешевле.");
            _reflProbeOn = Config.Bind("Reflection", "Enabled", false, "Отражение окружения через кубическую карту. ДОРОГО, может лагать.");
            _reflRefresh = Config.Bind("Reflection", "RefreshSeconds", 1.5f, "Как часто пересниматькубическую карту. Больше = дешевле.");
            _reflRes = Config.Bind("Reflection", "Resolution", 128, "Разрешение кубической карты (64/128/256). Меньше = дешевле.");
            // Only these two entries are clamped here. Writing through Value replaces the entry's
            // value, so every later read sees it in range: a saved 1.2 becomes 0.8, and -0.1
            // becomes 0.
            _viewLowerY.Value = Mathf.Clamp(_viewLowerY.Value, 0f, 0.8f);
            // The forward offset is held to -0.5..0.5, so a saved 0.9 is read as 0.5 from here on.
            _viewFwd.Value = Mathf.Clamp(_viewFwd.Value, -0.5f, 0.5f);

            // Camera.onPreCull is a static Unity event that fires for every camera before it
            // culls, each frame. It is hooked outside the Harmony try block, so a patch failure
            // does not skip it, and OnDestroy removes it again.
            Camera.onPreCull += OnCamPreCull;
            // Harmony is created with the plugin's Id, and PatchAll applies the patch classes in
            // this assembly. An exception is only logged as a warning, so the plugin keeps
            // running. _harmony can still be set after a failed PatchAll, and OnDestroy then
            // removes whatever was applied.
            try { _harmony = new Harmony(Id); _harmony.PatchAll(); Log.LogInfo("Harmony: патч идентификатора Photon установлен."); }
            catch (Exception e) { Log.LogWarning("Harmony patch failed: " + e.GetType().Name + ": " + e.Message); }

            // This summary line is written whether or not the patching above succeeded. It reports
            // the three main key bindings as read from the config.
            Log.LogInfo($"Plugin {Name} loaded. Equip={_equipKey.Value}, Use(hold)={_useKey.Value}, SelfTest={_selfTestKey.Value}");
        }

        /// <summary>
        /// Unity calls this when the plugin's GameObject or component is destroyed. It hands scene
        /// objects back and frees everything created at runtime, so that nothing of the mod is left
        /// behind in a running game.
        /// </summary>
        void OnDestroy()
        {
            // All of the teardown sits in one try block. An exception at any step skips every step
            // after it, is logged as a warning and does not propagate.
            try
            {
                // Removing the pre-cull handler first stops OnCamPreCull from running against the
                // objects destroyed below.
                Camera.onPreCull -= OnCamPreCull;
                // Removing a delegate that was never added to a C# event does nothing, so this
                // line is harmless even when the Photon handler was not subscribed.
                PhotonNetwork.NetworkingClient.OpResponseReceived -= OnPhotonOpResponse;
                // These two calls come before any object is destroyed and before any field is
                // reset below.
                RestoreAllBlinds();
                EmergencyUnstick();
                // FindObjectsByType with its default options returns only active objects,
                // unsorted. An inactive object with the prefix is not found by this sweep.
                foreach (Transform t in FindObjectsByType<Transform>(FindObjectsSortMode.None))
                {
                    // Unity's overloaded null check skips destroyed entries. Only objects whose
                    // name starts with ModPlayerProp are handled.
                    if (t == null || !t.name.StartsWith(ModPlayerProp)) continue;
                    // The tilt pivot first gives its children to its own parent, keeping their
                    // world pose. Destroying it would otherwise destroy them too. The loop runs
                    // backwards because SetParent removes each child from the list and shifts the
                    // indices after it.
                    if (t.name == "SunMirrorTilt")
                        for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).SetParent(t.parent, true);
                    // Destroy is deferred to the end of the frame, so the objects still exist
                    // while the rest of this method runs.
                    Destroy(t.gameObject);
                }
                DestroyOurComponents();
                // The reskin and cover collections are emptied so they do not keep references to
                // objects that are being destroyed.
                _reskins.Clear();
                _mirroredCovers.Clear();
                // Materials and textures built at runtime are assets, and destroying the objects
                // that use them does not free them. Each one is destroyed explicitly and its field
                // set to null.
                if (_mirrorMat != null) { Destroy(_mirrorMat); _mirrorMat = null; }
                if (_flareTex != null) { Destroy(_flareTex); _flareTex = null; }
                if (_reflTex != null) { Destroy(_reflTex); _reflTex = null; }
                // The donor material reference is only dropped, not destroyed. Resetting
                // _donorSearched lets a later search run again from the start.
                _donorMat = null;
                _donorSearched = false;
                _discMesh = null;
                _tiltPivot = null;
                _glintTf = null;
                // The six GameObject fields are destroyed where present. Destroy does not clear a
                // C# field, so they are set to null further down.
                foreach (GameObject go in new[] { _mirrorPrototype, _held, _spotQuad, _spotLightGo, _signal, _botDisc })
                    if (go != null) Destroy(go);
                // _tpCam is a Camera component, so its GameObject is destroyed to remove the
                // camera together with its object.
                if (_tpCam != null) Destroy(_tpCam.gameObject);
                if (_probe != null) { Destroy(_probe.gameObject); _probe = null; }
                if (_mirrorCam != null) { Destroy(_mirrorCam.gameObject); _mirrorCam = null; }
                // Release frees the render texture's GPU memory, and Destroy then removes the
                // texture asset itself.
                if (_mirrorRT != null) { _mirrorRT.Release(); Destroy(_mirrorRT); _mirrorRT = null; }
                if (_testRig != null) { Destroy(_testRig); _testRig = null; }
                _botDisc = null;
                // The fields are nulled after the Destroy calls above so that later null checks
                // treat them as absent.
                _mirrorPrototype = _held = _spotQuad = _spotLightGo = _signal = null;
                _botBlindsMe = false;
                _botAttacker = null;
                _tpCam = null;
                _heldMats = null;
                _cloneGo = null;
                // UnpatchSelf removes only the patches registered under this instance's Id. The
                // null-conditional call covers the case where creating Harmony failed in Awake.
                _harmony?.UnpatchSelf();
                _harmony = null;
                // This line runs only when every step above finished without throwing.
                Log.LogInfo("SunMirror unloaded cleanly.");
            }
            catch (Exception e) { Log.LogWarning("OnDestroy: " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
